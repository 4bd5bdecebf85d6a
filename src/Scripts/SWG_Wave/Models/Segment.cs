/*
 * Builds a segment from named descriptor values and estimates frequencies, amplitudes and offsets
 * between its start and end values. Frequency lists are spaced logarithmically or linearly. Each
 * frequency is then mapped to an amplitude and an offset by a power-law or straight-line fit
 * through the start and end points. getEstimatedPoints picks each method from the matching
 * sweep-type descriptor and combines the three lists into Vectors. Segments can nest, and a
 * sub-segment is found by its name descriptor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SWG_Wave
{
    public class Segment
    {
        /// <summary>
        /// Named values such as start_frequency, end_amplitude and the sweep types; every estimate
        /// in this class reads them.
        /// </summary>
        public PropertyList descriptors;
        public PropertyList controls;
        public SegmentList subSegments;

        public Segment()
        {
            descriptors = new PropertyList();
            controls = new PropertyList();
            subSegments = new SegmentList();
        }

        /// <summary>
        /// Deep-copies all three collections, so editing the copy leaves src unchanged.
        /// </summary>
        public Segment(Segment src)
        {
            descriptors = src.descriptors.DeepCopy();
            controls = src.controls.DeepCopy();
            subSegments = src.subSegments.DeepCopy();
        }

        /// <summary>
        /// Returns the first sub-segment whose name descriptor's first item equals name. If none
        /// matches, it returns a new empty Segment, never null, so callers cannot test the result
        /// for null to detect a miss.
        /// </summary>
        public Segment getSubSegment(string name)
        {
            Segment segment = new Segment();
            foreach (Segment s in subSegments)
            {
                Property property = s.descriptors.getProperty("name");
                // The type check skips sub-segments without a name before items[0] is read and
                // cast.
                if (property.type != "null" && (string)property.items[0] == name)
                {
                    segment = s;
                    break;
                }
            }

            return segment;
        }

        public double getEstimatedLogFrequency(double time)
        {
            double interpolatedFrequency = 0.0;
            double interpolationTime = descriptors.getPropertyAsDouble("time");

            double estimatedStartFrequency = descriptors.getPropertyAsDouble("start_frequency");
            double estimatedEndFrequency = descriptors.getPropertyAsDouble("end_frequency");

            // A zero duration would divide by zero below, so the start frequency is returned
            // instead.
            if (interpolationTime == 0.0)
                return estimatedStartFrequency;

            // Maps time 0..duration onto 1..10, so Log10 runs from 0 to 1. Example: at half the
            // duration the factor is 5.5, Log10 is about 0.74, and the result is 74% of the way
            // from start to end.
            double timeFactor = (time / interpolationTime) * 9.0 + 1.0;

            interpolatedFrequency = Math.Log10(timeFactor) * (estimatedEndFrequency - estimatedStartFrequency) + estimatedStartFrequency;

            return interpolatedFrequency;
        }

        public double getEstimatedLinFrequency(double time)
        {
            double interpolatedFrequency = 0.0;
            double interpolationTime = descriptors.getPropertyAsDouble("time");

            double estimatedStartFrequency = descriptors.getPropertyAsDouble("start_frequency");
            double estimatedEndFrequency = descriptors.getPropertyAsDouble("end_frequency");

            if (interpolationTime == 0.0)
                return estimatedStartFrequency;

            // Straight line in time: at half the duration the result lies midway between start and
            // end.
            interpolatedFrequency = ((estimatedEndFrequency - estimatedStartFrequency) / interpolationTime) * time + estimatedStartFrequency;

            return interpolatedFrequency;
        }

        public List<double> getEstimatedLogFrequencies(int steps)
        {
            // steps is the number of points per decade, with 30 used when the argument is zero or
            // negative.
            if (steps <= 0)
                steps = 30;

            List<double> estimatedFrequencies = new List<double>();

            double startFrequency = descriptors.getPropertyAsDouble("start_frequency");
            double endFrequency = descriptors.getPropertyAsDouble("end_frequency");

            // Counts the points that fit between start and end at the given density, truncated
            // toward zero. Example: start 100, end 500, steps 10 gives 1 + 10 * 0.699 = 7.99, so
            // 7.
            int resultsCount = (int)(1 + steps * Math.Log10(endFrequency / startFrequency));

            estimatedFrequencies.Add(startFrequency);

            for (int i = 1; i < resultsCount; i++)
            {
                // Each point is the previous one times 10^(1/steps); the example gives about
                // 125.9, 158.5, 199.5, 251.2, 316.2 and 398.1.
                estimatedFrequencies.Add(estimatedFrequencies.Last() * Math.Pow(10.0, 1.0 / steps));
            }

            // The exact end value is always appended after the generated points, so the example
            // returns 8 values ending at 500.
            estimatedFrequencies.Add(endFrequency);

            return estimatedFrequencies;
        }

        public List<double> getEstimatedLinFrequencies(int steps)
        {
            if (steps <= 0)
                steps = 30;

            List<double> estimatedFrequencies = new List<double>();

            double startFrequency = descriptors.getPropertyAsDouble("start_frequency");
            double endFrequency = descriptors.getPropertyAsDouble("end_frequency");

            // Here steps counts equal intervals over the whole range, not per decade. Example:
            // start 100, end 400, steps 3 gives 100, 200, 300, 400.
            double stepSize = (endFrequency - startFrequency) / steps;

            estimatedFrequencies.Add(startFrequency);

            for (int i = 1; i < steps; i++)
            {
                estimatedFrequencies.Add(startFrequency + stepSize * i);
            }

            estimatedFrequencies.Add(endFrequency);

            return estimatedFrequencies;
        }

        public double getEstimatedLogAmplitude(double frequency)
        {
            double interpolatedAmplitude = 0.0;

            Vector startPos = new Vector();
            Vector endPos = new Vector();

            startPos.Y = descriptors.getPropertyAsDouble("start_amplitude");
            startPos.X = descriptors.getPropertyAsDouble("start_frequency");

            endPos.Y = descriptors.getPropertyAsDouble("end_amplitude");
            endPos.X = descriptors.getPropertyAsDouble("end_frequency");

            // Fits amplitude = 10^offset * frequency^exponent through both end points. Logarithms
            // require positive frequencies and amplitudes, and equal frequencies make the
            // denominator zero. Example: (100, 1) and (1000, 10) give exponent 1 and offset -2, so
            // frequency 500 gives amplitude 5.
            double sweepExponent = Math.Log10(endPos.Y / startPos.Y) / Math.Log10(endPos.X / startPos.X);
            double amplitudeOffset = Math.Log10(startPos.Y / Math.Pow(startPos.X, sweepExponent));

            interpolatedAmplitude = Math.Pow(frequency, sweepExponent) * Math.Pow(10.0, amplitudeOffset);

            return interpolatedAmplitude;
        }

        public double getEstimatedLinAmplitude(double frequency)
        {
            double interpolatedAmplitude = 0.0;

            Vector startPos = new Vector();
            Vector endPos = new Vector();

            startPos.Y = descriptors.getPropertyAsDouble("start_amplitude");

            endPos.X = descriptors.getPropertyAsDouble("end_frequency");
            endPos.Y = descriptors.getPropertyAsDouble("end_amplitude");

            startPos.X = descriptors.getPropertyAsDouble("start_frequency");

            // Straight line through the start and end points. Example: (100, 1) and (200, 3) give
            // slope 0.02 and intercept -1, so frequency 150 gives 2.
            double slope = (endPos.Y - startPos.Y) / (endPos.X - startPos.X);
            double yIntersect = startPos.Y - (slope * startPos.X);

            interpolatedAmplitude = slope * frequency + yIntersect;

            return interpolatedAmplitude;
        }

        public double getEstimatedLogOffset(double frequency)
        {
            double interpolatedOffset = 0.0;

            Vector startPos = new Vector();
            Vector endPos = new Vector();

            startPos.Z = descriptors.getPropertyAsDouble("start_offset");
            startPos.X = descriptors.getPropertyAsDouble("start_frequency");

            endPos.Z = descriptors.getPropertyAsDouble("end_offset");
            endPos.X = descriptors.getPropertyAsDouble("end_frequency");

            // Same power-law fit as the logarithmic amplitude, using the offset values held in Z.
            double sweepExponent = Math.Log10(endPos.Z / startPos.Z) / Math.Log10(endPos.X / startPos.X);
            double offsetOffset = Math.Log10(startPos.Z / Math.Pow(startPos.X, sweepExponent));

            interpolatedOffset = Math.Pow(frequency, sweepExponent) * Math.Pow(10.0, offsetOffset);

            return interpolatedOffset;
        }

        public double getEstimatedLinOffset(double frequency)
        {
            double interpolatedOffset = 0.0;

            Vector startPos = new Vector();
            Vector endPos = new Vector();

            startPos.Z = descriptors.getPropertyAsDouble("start_offset");

            endPos.X = descriptors.getPropertyAsDouble("end_frequency");
            endPos.Z = descriptors.getPropertyAsDouble("end_offset");

            startPos.X = descriptors.getPropertyAsDouble("start_frequency");

            // Same straight-line fit as the linear amplitude, using the offset values held in Z.
            double slope = (endPos.Z - startPos.Z) / (endPos.X - startPos.X);
            double yIntersect = startPos.Z - (slope * startPos.X);

            interpolatedOffset = slope * frequency + yIntersect;

            return interpolatedOffset;
        }

        public double getEstimatedPoint(double frequency)
        {
            double interpolatedValue = 0.0;

            // Compares the sweep type case-insensitively; any other value is treated as linear.
            switch (descriptors.getPropertyAsString("amplitude_sweep_type").ToUpper())
            {
                case ("LOG"):
                    interpolatedValue = getEstimatedLogAmplitude(frequency);
                    break;
                case ("LIN"):
                    interpolatedValue = getEstimatedLinAmplitude(frequency);
                    break;
                default:
                    interpolatedValue = getEstimatedLinAmplitude(frequency);
                    break;
            }

            return interpolatedValue;
        }

        public List<Vector> getEstimatedPoints()
        {
            List<Vector> interpolatedVectors = new List<Vector>();

            List<double> frequencies = new List<double>();

            List<double> interpolatedAmplitudes = new List<double>();
            List<double> interpolatedOffsets = new List<double>();

            switch (descriptors.getPropertyAsString("frequency_sweep_type").ToUpper())
            {
                case ("LOG"):
                    // The same steps_per_decade value is passed to both spacings, but the linear
                    // one reads it as the total interval count.
                    frequencies = getEstimatedLogFrequencies((int)descriptors.getPropertyAsDouble("steps_per_decade"));
                    break;
                case ("LIN"):
                    frequencies = getEstimatedLinFrequencies((int)descriptors.getPropertyAsDouble("steps_per_decade"));
                    break;
                // Any other sweep type leaves frequencies empty, so the loops below add nothing
                // and the result is empty.
                default:
                    // Shouldn't happen
                    break;
            }

            switch (descriptors.getPropertyAsString("amplitude_sweep_type").ToUpper())
            {
                case ("LOG"):
                    foreach (double frequency in frequencies)
                    {
                        interpolatedAmplitudes.Add(getEstimatedLogAmplitude(frequency));
                    }
                    break;
                case ("LIN"):
                    foreach (double frequency in frequencies)
                    {
                        interpolatedAmplitudes.Add(getEstimatedLinAmplitude(frequency));
                    }
                    break;
                // Unlike getEstimatedPoint, an unrecognised amplitude sweep type falls back to the
                // power-law fit.
                default:
                    // Shouldn't happen
                    foreach (double frequency in frequencies)
                    {
                        interpolatedAmplitudes.Add(getEstimatedLogAmplitude(frequency));
                    }
                    break;
            }

            switch (descriptors.getPropertyAsString("offset_sweep_type").ToUpper())
            {
                case ("LOG"):
                    foreach (double frequency in frequencies)
                    {
                        interpolatedOffsets.Add(getEstimatedLogOffset(frequency));
                    }
                    break;
                case ("LIN"):
                    foreach (double frequency in frequencies)
                    {
                        interpolatedOffsets.Add(getEstimatedLinOffset(frequency));
                    }
                    break;
                default:
                    foreach (double frequency in frequencies)
                    {
                        interpolatedOffsets.Add(getEstimatedLogOffset(frequency));
                    }
                    break;
            }

            // All three lists were filled from the same frequencies, so they have equal length and
            // line up index by index.
            for (int i = 0; i < frequencies.Count; i++)
            {
                interpolatedVectors.Add(new Vector(frequencies[i], interpolatedAmplitudes[i], interpolatedOffsets[i]));
            }

            return interpolatedVectors;
        }
    }
}
