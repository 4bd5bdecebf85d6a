using System;
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

/// <summary>
/// Builds and redraws the line for an AWG segment. Waves are generated in a normalised space, with
/// x from 0 to 1 across the pill and y from -1 to 1, then scaled to pixels.
/// </summary>
public static class LinePoints
	{
	/// <summary>
	/// Sine and ripple lines are allocated SEGMENTS_PER_PERIOD × 8 + 1 points, which is 321 at 40.
	/// Sine clears and refills points2, so its 168 points do not depend on this size.
	/// </summary>
	public static int SEGMENTS_PER_PERIOD = 40; // There's no limit
	
	public static void LineSetup(out VectorLine line, SWG_Wave.Segment segment)
		{
		switch (segment.descriptors.getPropertyAsString("type"))
			{
			case "AWG":
				switch(segment.descriptors.getPropertyAsString("shape"))
					{
					case "pulse":
						line = new VectorLine("straight_line", new List<Vector2>(4), width: 2f);

						// Colour it
						line.color = new Color32(0, 255, 255, 255);
						break;
					case "ripple":
						line = new VectorLine("curve_line", new List<Vector2>(SEGMENTS_PER_PERIOD * 8 + 1), width: 2f);

						// Colour it
                    	line.color = new Color32(0, 255, 255, 255);
						break;
					case "sine":
						line = new VectorLine("curve_line", new List<Vector2>(SEGMENTS_PER_PERIOD * 8 + 1), width: 2f);

						// Colour it
                    	line.color = new Color32(255, 0, 0, 255);
						break;
					case "triangle":
						// Triangle and sawtooth write 2 points per period over 8 periods, plus two
						// end points, by index: 2 × 8 + 2 = 18. Square writes 4 × 8 + 2 = 34 and
						// DC writes 2. These sizes must match those counts.
						line = new VectorLine("straight_line", new List<Vector2>(18), width: 2f);

						// Colour it
                    	line.color = new Color32(0, 255, 0, 255);
						break;
					case "sawtooth":
						line = new VectorLine("straight_line", new List<Vector2>(18), width: 2f);

						// Colour it
                    	line.color = new Color32(0, 0, 255, 255);
						break;
					case "square":
						line = new VectorLine("straight_line", new List<Vector2>(34), width: 2f);

						// Colour it
            	        line.color = new Color32(255, 255, 0, 255);
						break;
					case "DC":
						// Colour may never be used, since the DC offset of an output is always drawn
						line = new VectorLine("straight_line", new List<Vector2>(2), width: 2f);

						// Colour it
            	        line.color = new Color32(255, 0, 255, 255);
						break;
					default:
						line = new VectorLine("straight_line", new List<Vector2>(2), width: 2f);
						break;
					}
				line.lineType = LineType.Continuous;
				break;
			default:

				// Non-AWG segments get an empty line, and LineDraw never touches it.
				line = new VectorLine("null_line", new List<Vector2>(0), width: 2f);
				break;
			}
		}

	public static void LineDraw(SWG_Wave.Segment segment, VectorLine line,
								Vector2 parent_offset, Vector2 parent_scale, Vector2 parent_size)
		{
		// Only AWG segments are drawn. Pulse and unknown shapes are drawn with whatever points the
		// line already holds.
		switch (segment.descriptors.getPropertyAsString("type"))
			{
			case "AWG":
				switch(segment.descriptors.getPropertyAsString("shape"))
					{
					case "sine":
						Sine(line, segment, parent_offset, parent_scale, parent_size);
						break;
					case "square":
						Square(line, segment, parent_offset, parent_scale, parent_size);
						break;
					case "triangle":
						Triangle(line, segment, parent_offset, parent_scale, parent_size);
						break;
					case "sawtooth":
						Sawtooth(line, segment, parent_offset, parent_scale, parent_size);
						break;
					case "ripple":
						Sine(line, segment, parent_offset, parent_scale, parent_size);
						break;
					case "DC":
						DC(line, segment, parent_offset, parent_scale, parent_size);
						break;
					case "pulse":
						break;
					default:
						break;
					}
				// draw the line
                line.Draw();
				break;
			default:
				break;
			}
		
		}

	/// <summary>
	/// DC draws a straight ramp from start_offset to end_offset across the pill. It skips
	/// Interpolate, so amplitude and sweep types do not apply.
	/// </summary>
	public static void DC(VectorLine line, SWG_Wave.Segment segment, Vector2 parent_offset, Vector2 parent_scale, Vector2 parent_size)
		{
		// Declare and init data storage
		List<Vector2> points = new List<Vector2>(); // Converted points from sine array
		
		// A DC segment is just a flat line
        float start = (float)segment.descriptors.getPropertyAsDouble("start_offset");
        float end = (float)segment.descriptors.getPropertyAsDouble("end_offset");

		// Add the flat line
		points.Add(new Vector2(0, (start + parent_offset.y) * parent_scale.y * (parent_size.y / 2)));
		points.Add(new Vector2(parent_size.x, (end + parent_offset.y) * parent_scale.y * (parent_size.y / 2)));

		// Set the points
        for (int i = 0; i < points.Count; i++) line.points2[i] = points[i];

		}

	public static void Sine(VectorLine line, SWG_Wave.Segment segment, Vector2 parent_offset, Vector2 parent_scale, Vector2 parent_size)
		{
		// Declare and init data storage
		List<Vector2> points = new List<Vector2>(); // Converted points from sine array
		List<Vector2> sine = new List<Vector2>(); // rectilinear representation of sine
		List<Vector2> periods = new List<Vector2>(); // Sets of sine representations over one period

		// Initialize phase angle
		float phase = (float)segment.descriptors.getPropertyAsDouble(SWG_Wave.SegmentProperties.Phase.Name);

		/* Generate normalized sine wave in the range -1:+1 */
		int SAMPLE_COUNT = 21;// Sample points required
		// 21 samples per period over 8 periods gives 168 points. The last sample of one period and
		// the first of the next share the same x.
		int NUMBER_OF_PERIODS = 8; // specific to sine and ripple

		for (int i = 0; i < SAMPLE_COUNT; i++)
			{
			// This equation normalizes the interval to X, which is then sinusoided.
			float X = 2f * Mathf.PI * ((float)i / (SAMPLE_COUNT - 1)) + phase * 2f * Mathf.PI;
			periods.Add(new Vector2((float)i / (SAMPLE_COUNT - 1), (float)Math.Sin(X)));
			}
		
		// Add first period, which will always be the same.
		for(int i = 0; i < periods.Count; i++)
			sine.Add(new Vector2((periods[i].x) / NUMBER_OF_PERIODS, periods[i].y));
		
		// Period j occupies x from j/8 to (j+1)/8.
		for (int j = 1; j < NUMBER_OF_PERIODS; j++)
			for (int i = 0; i < periods.Count; i++)
				sine.Add(new Vector2((periods[i].x + j) / NUMBER_OF_PERIODS, periods[i].y));

		// After computing the sine, translate into a function of two parameters (a, b) -> (c, d), where
		// the interval with which we are concerned is now 'Points' many over the width of the canvas
		// and the line in 'Points' increments is renormalized into a linearly changing function of time

        sine = Interpolate(sine, segment);
        // y maps as (value + offset.y) · scale.y · height/2. With value 1, offset 0, scale 1 and
        // height 100, the point lands at 50, so -1..1 spans one pill height.
        for (int i = 0; i < sine.Count; i++)
        	points.Add(
                new Vector2(sine[i].x * parent_size.x,
                (sine[i].y + parent_offset.y) * parent_scale.y * (parent_size.y / 2))
                );

        // refresh points
        line.points2.Clear();
        for (int i = 0; i < points.Count; i++) line.points2.Add(points[i]);
		}

	public static void Triangle(
		VectorLine line,
		SWG_Wave.Segment segment,
		Vector2 parent_offset, Vector2 parent_scale, Vector2 parent_size)
		{
		// Declare and init data storage
		List<Vector2> points = new List<Vector2>(); // Converted points from triangle array
		List<Vector2> triangle = new List<Vector2>();// rectilinear representation of triangle
		List<Vector2> period = new List<Vector2>(); // End of previous period, start of new period
		
		// Initialize phase angle
		float phase = (float)segment.descriptors.getPropertyAsDouble("phase_angle");

		/* Generate one period of the triangle wave */
		period.Add(new Vector2((phase + 0.25f) % 1, 1));
		// With phase 0, the peak sits at 0.25 and the trough at 0.75 of each period.
		period.Add(new Vector2((phase + 0.75f) % 1, -1)); 
		period = WrapPeriod(period);
		
		// Start the line first at 0, since even though the period may repeat only as 0.25 <= x - phase_angle < 1.25,
		// it is more intuitive to have a graph that forwards a graphed sequence to a period when we bring the sequence
		// property in a clear line from there.
		triangle.Add(new Vector2(0, 0));
		// The leading (0,0) and trailing (1,0) anchor the line at the pill edges.
		for(int i = 0; i < 8; i++)
			for(int j = 0; j < period.Count; j++)
				{
				triangle.Add(new Vector2((period[j].x + i) / 8, period[j].y));
				}
		triangle.Add(new Vector2(1, 0));

		// Perform prescribed alterations to the triangle
		triangle = Interpolate(triangle, segment);

		// Add first point
		points.Add(new Vector2(0, (triangle[0].y + parent_offset.y) * parent_scale.y * (parent_size.y / 2)));
		for (int i = 1; i < triangle.Count; i++)
			points.Add(new Vector2(
				(triangle[i].x * parent_size.x),
				(triangle[i].y + parent_offset.y) * parent_scale.y * (parent_size.y / 2)
			));

        // Set the points
        for (int i = 0; i < points.Count; i++) line.points2[i] = points[i];

		}

	public static void Square(  VectorLine line,
		SWG_Wave.Segment segment,
        Vector2 parent_offset, Vector2 parent_scale, Vector2 parent_size)
		{
		List<Vector2> points = new List<Vector2>(); // (Vector2) points
        List<Vector2> square = new List<Vector2>(); // Rectilinear representation of square
		List<Vector2> period = new List<Vector2>(); // End of previous period, start of new period

		// Initialize phase angle
		float phase = (float)segment.descriptors.getPropertyAsDouble("phase_angle");

		// Default pulse
		period.Add(new Vector2((phase + 0.00f), 1)); // high
		// Phase is added here without wrapping, and WrapPeriod moves any point past 1 to the
		// front. With phase 0.25, the last point (1.25, -1) becomes (0.25, -1) at the start, ahead
		// of the rising edge.
		period.Add(new Vector2((phase + 0.50f), 1)); // high
		period.Add(new Vector2((phase + 0.50f), -1)); // low
        period.Add(new Vector2((phase + 1.00f), -1)); // low
		period = WrapPeriod(period);

		// Start the line first at 0, since even though the period may repeat only as 0.25 <= x - phase_angle < 1.25,
        // it is more intuitive to have a graph that forwards a graphed sequence to a period when we bring the sequence
        // property in a clear line from there.
        square.Add(new Vector2(0, 0));
        for (int i = 0; i < 8; i++)
            for (int j = 0; j < period.Count; j++)
                {
                square.Add(new Vector2((period[j].x + i) / 8, period[j].y));
                }
		// The closing point repeats the last level instead of returning to zero.
		square.Add(new Vector2(1, period[period.Count - 1].y));

		// Perform prescribed alterations to the square
		square = Interpolate(square, segment);

		// Add first point
        points.Add(new Vector2(0, (square[0].y + parent_offset.y) * parent_scale.y * (parent_size.y / 2)));
        for (int i = 1; i < square.Count; i++)
            points.Add(new Vector2(
                (square[i].x * parent_size.x),
                (square[i].y + parent_offset.y) * parent_scale.y * (parent_size.y / 2)
            ));

		// Set points
        for (int i = 0; i < points.Count; i++) line.points2[i] = points[i];
		}

	public static void Sawtooth(VectorLine line,
		SWG_Wave.Segment segment,
        Vector2 parent_offset, Vector2 parent_scale, Vector2 parent_size)
		{
		// Declare and init data storage
		List<Vector2> newPoints = new List<Vector2>(); // Converted points from sine array
		List<Vector2> sawtooth = new List<Vector2>(); // rectilinear representation of sine
    	List<Vector2> period = new List<Vector2>(); // End of previous period, start of new period

		// Initialize phase angle
		float phase = (float)segment.descriptors.getPropertyAsDouble("phase_angle");

		// Two points at the same x give a vertical drop from 1 to -1. The straight spans between
		// drops form the rising ramps.
		period.Add(new Vector2((phase + 0.50f) % 1, 1)); // high
		period.Add(new Vector2((phase + 0.50f) % 1, -1)); // high
        period = WrapPeriod(period);

		sawtooth.Add(new Vector2(0, 0));
		for(int i = 0; i < 8; i++)
			for(int j = 0; j < period.Count; j++)
				{
				sawtooth.Add(new Vector2((period[j].x + i) / 8, period[j].y));
				}
		sawtooth.Add(new Vector2(1, 0));

		// Perform prescribed alterations to the triangle
    	sawtooth = Interpolate(sawtooth, segment);

		// Add first point
        newPoints.Add(new Vector2(0, (sawtooth[0].y + parent_offset.y) * parent_scale.y * (parent_size.y / 2)));
        for (int i = 1; i < sawtooth.Count; i++)
            {
            newPoints.Add(new Vector2(
                (sawtooth[i].x * parent_size.x),
                (sawtooth[i].y + parent_offset.y) * parent_scale.y * (parent_size.y / 2)
            ));
            }

        // Set the points
        for (int i = 0; i < newPoints.Count; i++) line.points2[i] = newPoints[i];
		}

	/* Move points over one period to the other side of the x axis */
	public static List<Vector2> WrapPeriod(List<Vector2> points)
		{
		// Removing at i and inserting at 0 leaves the indices after i unchanged, so each remaining
		// point is still visited once.
		for(int i = 0; i < points.Count; i++)
			{
			Vector2 temp = points[i];
			if (temp.x > 1)
				{
				temp.x -= 1;
				points.RemoveAt(i);
				points.Insert(0, temp);
				}
			}
		return points;
		}

	/* Change pitch and amplitude of the wave */
	public static List<Vector2> Interpolate(List<Vector2> points, SWG_Wave.Segment segment)
		{
		// Calculate new parameters that will be lerped.
		double frequency = segment.descriptors.getPropertyAsDouble("end_frequency") - segment.descriptors.getPropertyAsDouble("start_frequency");
        double start_amplitude = segment.descriptors.getPropertyAsDouble("start_amplitude");
        double end_amplitude = segment.descriptors.getPropertyAsDouble("end_amplitude");
        double start_offset = segment.descriptors.getPropertyAsDouble("start_offset");
        double end_offset = segment.descriptors.getPropertyAsDouble("end_offset");

		// The preset series has a constant frequency of 8 periods over the domain specified.
		// Compress or expand the array to accomodate the prescribed segment.get_frequency()
		
		// Convert array to array for in place changes
		Vector2[] points_array = points.ToArray();

		// Static value is 8 periods at 0 frequency, +/- has no effect when equal to 8 (8 + 0 = 8)
		// New value is frequency from or until end or begin static frequency value, Static value is 8
		// So as end value changes from 8 to 0, this fraction lets a line over either end be compressed
		// to 1 which, because static value is 8, will expand it to 16, 24, 32*, up to 64 as the value
		// approaches zero.
		if(Math.Abs(frequency) > 0.01) // Don't waste half a second on a value that is probably Zero
			{
			if (frequency < 0)
				for (int i = 0; i < points_array.Length; i++)
					points_array[i].x = (float)ProjectLinearDataPoint(points_array[i].x, 3f);
			else
				for (int i = 0; i < points_array.Length; i++)
					points_array[i].x = (float)ProjectLinearDataPoint(points_array[i].x, (1d/3d));
			}

		// Amplitude scales y using the already warped x. The offset is added afterwards, so it is
		// not scaled by amplitude. Unknown sweep types fall back to linear.
		switch (segment.descriptors.getPropertyAsString("amplitude_sweep_type"))
			{
			case "EXP":
				for (int i = 0; i < points_array.Length; i++)
					points_array[i].y = (points_array[i].y) * (float)ExponentialInterpolate(start_amplitude, end_amplitude, points_array[i].x);
				break;
			case "LOG":
				for (int i = 0; i < points_array.Length; i++)
					points_array[i].y = (points_array[i].y) * (float)LogarithmicInterpolate(start_amplitude, end_amplitude, points_array[i].x);
				break;
			case "LIN":
			default:
				for (int i = 0; i < points_array.Length; i++)
					points_array[i].y = (points_array[i].y) * (float)LinearInterpolate(start_amplitude, end_amplitude, points_array[i].x);
				break;
			}

		switch(segment.descriptors.getPropertyAsString("offset_sweep_type"))
			{
			case "EXP":
				for (int i = 0; i < points_array.Length; i++)
					points_array[i].y += (float)ExponentialInterpolate(start_offset, end_offset, points_array[i].x);
				break;
			case "LOG":
				for (int i = 0; i < points_array.Length; i++)
					points_array[i].y += (float)LogarithmicInterpolate(start_offset, end_offset, points_array[i].x);
				break;
			case "LIN":
			default:
				for (int i = 0; i < points_array.Length; i++)
					points_array[i].y += (float)LinearInterpolate(start_offset, end_offset, points_array[i].x);
				break;
			}

		// Return changed array to list and return it
		points.Clear();
		// The caller's list is modified in place and returned.
		points.AddRange(points_array);
		return points;
		}

	/* Functions that modify interpolation curve.
	 * @param start: start amplitude of the extremum
	 * @param end: end amplitude of the extremum
	 * @param x: progression of the wave (time)
	 * 
	 */
	public static double LinearInterpolate(double start, double end, double x)
		{
		return (((end - start) * x)) + start;
		}

	// LogarithmicInterpolate and ExponentialInterpolate are modifications of http://stackoverflow.com/a/4739385
	
	/* Producec a function that travels from start to end with a shallow growth, and rapidly increases as it
	 * approaches the end value.
	 * */ 
	public static double LogarithmicInterpolate(double start, double end, double x)
		{
		
		// The curve runs from 1 at x 0 to 0 at x 1, so the result moves from start to end. At x
		// 0.5 it is already about 92% of the way there.
		double a = 1 / (Math.Exp(5) - 1);
		double b = 0 - (a * Math.Exp(0));
		double direction = (start - end);
		double value = a * Math.Exp((1 - x) * 5) + b; // Function that varies from 0:1
		value = (value * direction) + end;

		return value;
		}

	/* Produce a function that becomes increasing exponential as it approaches the end value. */
	public static double ExponentialInterpolate(double start, double end, double x)
		{
		// a·e^(5x) + b equals (e^(5x) − 1)/(e^5 − 1). It is 0 at x 0, 1 at x 1, and about 0.076 at
		// x 0.5, so most of the change happens near the end.
		double a = 1 / (Math.Exp(5) - 1);
		double b = 0 - (a * Math.Exp(0));
		double direction = (end - start);
		double value = a * Math.Exp(x * 5) + b; // Function that varies from 0:1
		value = (value * direction) + start;

		return value;
		}

	/// <summary>
	/// With v1 0 and x1 = x2 = 1, the projection is (1 − m)·value + m, and the result is value
	/// divided by it. This keeps 0 and 1 fixed: m 1/3 sends 0.5 to 0.75, and m 3 sends 0.5 to 0.25.
	/// The divisor is zero only at m/(m − 1), which is outside 0..1 for both multipliers used.
	/// </summary>
	public static double ProjectLinearDataPoint(double value, double multiplier)
		{
		double v1 = 0;
		double v2 = multiplier;
		double x1 = 1;
		double x2 = 1;

		// Projection formula: http://stackoverflow.com/a/4697093
		double projection = (((x2 - v2) / (x1 - v1)) * value) + v2;

		// Return the inverted value, since that's what we need
		return value * (1/projection);
		}
	}
