/*
 * Holds a tree of segments in which each segment carries a descriptor PropertyList and a nested
 * SegmentList of subSegments. Nodes are addressed by lists of indices, one per depth, walked
 * recursively with a depth counter starting at 0. Channel queries filter on the "channel_number"
 * descriptor. Frequency queries use the "start_frequency" and "end_frequency" descriptors to find
 * the covering segment or to collect points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SWG_Wave
{
    // Wrapper class for a List of Segments
    public class SegmentList : List<Segment>
    {
        public SegmentList()
        { }

        /// <summary>
        /// Each segment goes through Segment's copy constructor; if that throws, the exception is
        /// printed and the segments copied so far are returned.
        /// </summary>
        public SegmentList DeepCopy()
        {
            SegmentList other = new SegmentList();

            try
            {
                foreach (Segment segment in this)
                {
                    other.Add(new Segment(segment));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }


            return other;
        }

        // Returns the segments for a specific channel
        public SegmentList getChannelSegments(double channel)
        {
            SegmentList segments = new SegmentList();
            foreach (Segment segment in this)
            {
                // Channel numbers are compared with a 1e-5 tolerance; a segment with no
                // "channel_number" descriptor reads as 0 and so belongs to channel 0.
                if (Math.Abs(segment.descriptors.getPropertyAsDouble("channel_number") - channel) < 0.00001)
                    segments.Add(segment);
            }

            return segments;
        }

        /// <summary>
        /// index counts only segments of the given channel: with channels [1, 2, 1], channel 1
        /// index 1 returns the third segment. When nothing matches, a new Segment that is not in
        /// the list is returned, so callers get a non-null result but changes to it are not kept.
        /// </summary>
        public Segment getChannelSegment(double channel, int index)
        {
            int j = 0;
            for (int i = 0; i < Count; i++)
            {
                if (Math.Abs(this[i].descriptors.getPropertyAsDouble("channel_number") - channel) < 0.00001)
                {
                    if (j == index)
                        return this[i];

                    j++;
                }
            }

            return new Segment();
        }

        /// <summary>
        /// Each call consumes path[index] at this depth and recurses until the last entry. Path [2,
        /// 0] yields this[2].subSegments[0]. An empty path or an out-of-range index returns false
        /// with segment left null.
        /// </summary>
        public bool getSegment(List<int> path, int index, out Segment segment)
        {
            bool result = false;
            segment = null;
            if (path.Count > 0)
            {
                if (path[index] < Count)
                {
                    if (path.Count() - index > 1)
                    {
                        result = this[path[index]].subSegments.getSegment(path, index + 1, out segment);
                    }
                    else
                    {
                        segment = this[path[index]];
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Each given property replaces the descriptor of the same name. Properties the target
        /// lacks are ignored, and true is still returned once the path resolves.
        /// </summary>
        public bool updateSegment(List<int> path, int index, List<Property> properties)
        {
            bool result = false;
            if (path.Count > 0)
            {
                if (path[index] < Count)
                {
                    if (path.Count() - index > 1)
                    {
                        result = this[path[index]].subSegments.updateSegment(path, index + 1, properties);
                    }
                    else
                    {
                        foreach (Property p in properties)
                        {
                            this[path[index]].descriptors.replaceProperty(p);
                        }
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Unlike getSegment, the path names the parent: path [1] appends to this[1].subSegments,
        /// while an empty path appends at the top level.
        /// </summary>
        public bool addSegment(List<int> path, int index, Segment segment)
        {
            bool result = false;
            if (path.Count > 0)
            {
                if (path[index] < Count)
                {
                    if (path.Count() - index > 1)
                    {
                        result = this[path[index]].subSegments.addSegment(path, index + 1, segment);
                    }
                    else
                    {
                        this[path[index]].subSegments.Add(segment);
                        result = true;
                    }
                }
            }
            else
            {
                this.Add(segment);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Here the path names the segment itself, so path [1] removes this[1] and shifts later
        /// siblings down one index.
        /// </summary>
        public bool deleteSegment(List<int> path, int index)
        {
            bool result = false;
            if (path.Count() > 0)
            {
                if (path[index] < Count)
                {
                    if (path.Count() - index > 1)
                    {
                        result = this[path[index]].subSegments.deleteSegment(path, index + 1);
                    }
                    else
                    {
                        this.RemoveAt(path[index]);
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Removes the first equal segment at this level and tries every remaining child subtree.
        /// The returned value reports only whether this level held it.
        /// </summary>
        public bool removeSegment(Segment segment)
        {
            bool result = Remove(segment);
            foreach (Segment _segment in this)
            {
                _segment.subSegments.removeSegment(segment);
            }

            return result;
        }

        /// <summary>
        /// The path list is consumed: leading entries are removed as it descends, so the caller's
        /// list is shortened. The final entry is the insertion index, and one at or past Count
        /// appends instead. With path [0, 3] and two subSegments under this[0], the segments are
        /// appended there.
        /// </summary>
        public bool insertSegments(List<Segment> segments, List<int> path)
        {
            bool result = false;
            if (path.Count() > 0)
            {
                if (path.Count() > 1)
                {
                    int i = path.First();
                    path.RemoveAt(0);
                    result = this[i].subSegments.insertSegments(segments, path);
                }
                else
                {
                    if (path.First() >= Count)
                    {
                        this.AddRange(segments);
                    }
                    else
                    {
                        this.InsertRange(path.First(), segments);
                    }
                    result = true;
                }
            }
            else
            {
                Console.WriteLine("path <= 0");
            }

            return result;
        }

        /// <summary>
        /// When no matching segment exists, the property lands on a detached Segment and is not
        /// kept.
        /// </summary>
        public void updateChannelSegment(double channel, int index, string propertyName, object value)
        {
            Segment segment = getChannelSegment(channel, index);

            segment.descriptors.setProperty(propertyName, value);
        }

        /// <summary>
        /// Each sine segment on the channel contributes two points, its start and end frequency
        /// paired with amplitude. The comparisons against "periodic" and "sine" rely on
        /// getPropertyAsString lowercasing those values. The channel here is compared exactly, not
        /// with the tolerance used by getChannelSegments.
        /// </summary>
        public List<Vector> getSineVectors(double channel)
        {
            List<Vector> vectors = new List<Vector>();

            foreach (Segment segment in this)
            {
                if (segment.descriptors.getPropertyAsDouble("channel_number") == channel)
                {
                    string type = segment.descriptors.getPropertyAsString("type");
                    if (type == "periodic")
                    {
                        string sub_type = segment.descriptors.getPropertyAsString("sub_type");
                        if (sub_type == "sine")
                        {
                            vectors.Add(new Vector(segment.descriptors.getPropertyAsDouble("start_frequency"), segment.descriptors.getPropertyAsDouble("start_amplitude")));
                            vectors.Add(new Vector(segment.descriptors.getPropertyAsDouble("end_frequency"), segment.descriptors.getPropertyAsDouble("end_amplitude")));
                        }
                    }
                }
            }

            vectors = Vector.removeDoubles(vectors);

            return vectors;
        }

        /// <summary>
        /// Points are gathered per segment in list order, then passed once through
        /// Vector.removeDoubles.
        /// </summary>
        public List<Vector> getEstimatedPoints(double channel)
        {
            List<Vector> vectors = new List<Vector>();

            SegmentList segments = getChannelSegments(channel);
            foreach (Segment segment in segments)
            {
                vectors.AddRange(segment.getEstimatedPoints());
            }

            vectors = Vector.removeDoubles(vectors);

            return vectors;
        }

        /// <summary>
        /// If no segment on the channel covers the frequency, the blank Segment from
        /// segmentByFrequency is asked for the point.
        /// </summary>
        public double getEstimatedPoint(double channel, double frequency)
        {
            SegmentList segments = getChannelSegments(channel);
            Segment segment = segments.segmentByFrequency(frequency);

            return segment.getEstimatedPoint(frequency);
        }

        /// <summary>
        /// Bounds are inclusive and the loop keeps going, so the last covering segment wins. With
        /// [100, 200] and [200, 300], a frequency of 200 picks the second. When none covers it, a
        /// new blank Segment is returned.
        /// </summary>
        public Segment segmentByFrequency(double frequency)
        {
            Segment result = new Segment();
            foreach (Segment seg in this)
            {
                if (seg.descriptors.getPropertyAsDouble("start_frequency") <= frequency
                    && seg.descriptors.getPropertyAsDouble("end_frequency") >= frequency)
                {
                    result = seg;
                }
            }

            return result;
        }
    }
}
