/*
 * Represents a whole waveform document: a name, the file it came from, a segment tree, wave-level
 * descriptors and report fields, stored as JSON through Newtonsoft.Json. loadWaveFile deserializes
 * a file and then adjusts each top-level segment's descriptors so it can be used straight away.
 * Filters are kept as two parallel string lists in the descriptors, "filter_groups" and "filters",
 * where entry i of one pairs with entry i of the other. The static list methods merge these pairs
 * across many waves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SWG_Wave
{
    public class Wave
    {
        public class ReportingData
        {
            public string company;
            public string reportNumber;
            public string tester;
            public string customer;
            public string standard;
            public string application;
            public string dut;
            public string notes;
            public bool showNotesOnOpen;
            public bool detailedReport;
        }

        /// <summary>
        /// JsonProperty makes Newtonsoft include this non-public field, so saved JSON records the
        /// version value.
        /// </summary>
        [JsonProperty]
        protected readonly string version = Environment.ApplicationVersion;

        public string name;
        public string filename;
        public SegmentList segments;
        public PropertyList descriptors;

        public ReportingData reportingData;


        /// <summary>
        /// The name defaults to the string "null"; filename and reportingData stay null until set.
        /// </summary>
        public Wave()
        {
            name = "null";
            segments = new SegmentList();
            descriptors = new PropertyList();
        }

        public Wave(string name)
        {
            this.name = name;
            segments = new SegmentList();
            descriptors = new PropertyList();
        }

        /// <summary>
        /// Only the reference fields are copied, so both waves share the same segments, descriptors
        /// and reportingData.
        /// </summary>
        public Wave ShallowCopy()
        {
            return (Wave)this.MemberwiseClone();
        }

        /// <summary>
        /// A null filename becomes an empty string in the copy. reportingData is copied by a JSON
        /// round trip, and a null source gives a null copy.
        /// </summary>
        public Wave DeepCopy()
        {
            Wave other = (Wave)this.MemberwiseClone();
            other.name = name != null ? string.Copy(name) : "null";
            other.filename = filename != null ? string.Copy(filename) : string.Empty;

            other.segments = segments.DeepCopy();
            other.descriptors = descriptors.DeepCopy();
            other.reportingData = JsonConvert.DeserializeObject<ReportingData>(JsonConvert.SerializeObject(reportingData));

            return other;
        }

        /// <summary>
        /// Copies everything Newtonsoft serializes by a full JSON round trip, a heavier alternative
        /// to DeepCopy.
        /// </summary>
        public Wave SerializeCopy()
        {
            string serializedWave = Wave.serializeWave(this);

            return deserializeWave(serializedWave);
        }

        public static string serializeWave(Wave wave)
        {
            return JsonConvert.SerializeObject(wave);
        }

        public static Wave deserializeWave(string stream)
        {
            return JsonConvert.DeserializeObject<Wave>(stream);
        }

        /// <summary>
        /// A missing file yields a blank Wave with no filename. If parsing fails, the exception is
        /// printed and the blank Wave is returned with the filename attached. Only top-level
        /// segments are adjusted, not their subSegments.
        /// </summary>
        public static Wave loadWaveFile(string filename)
        {
            Wave wave = new Wave();
            if (File.Exists(filename))
            {
                string messageBytes = File.ReadAllText(filename);

                //  Deal with greek mu vs micro symbol, because the symbol from the mu character is completely invisible
                messageBytes = messageBytes.Replace('μ', 'µ');

                try
                {
                    wave = deserializeWave(messageBytes);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }

                wave.filename = filename;

                foreach (Segment segment in wave.segments)
                {
                    SegmentProperties.AddMissingProperties(segment);

                    // Hard bit fix to get things loading
                    switch (segment.descriptors.getPropertyAsString("sub_type"))
                    {
                        case "simple_loop":
                        case "complex_loop":
                            if (segment.descriptors.getPropertyAsString("loop_placement") == "start")
                            {
                                // setProperty adds "i" when the segment lacks it, so every
                                // start-placed loop ends up with i = 0.0; the "sub_type" and
                                // "loop_placement" checks rely on getPropertyAsString lowercasing.
                                segment.descriptors.setProperty("i", 0.0);
                            }
                            break;
                    }
                }
            }

            return wave;
        }

        public const string FileNameExtension = ".swg";

        /// <summary>
        /// Only files whose extension is exactly ".swg" are read, and matching is case-sensitive.
        /// Unlike loadWaveFile, there is no catch here, no symbol replacement and no segment
        /// adjustment, so one bad file throws to the caller.
        /// </summary>
        public static List<Wave> loadWaveFiles(string directory)
        {
            List<Wave> waves = new List<Wave>();
            string[] files = Directory.GetFiles(directory);

            foreach (string file in files)
            {
                if (Path.GetExtension(file) == FileNameExtension)
                {
                    string messageBytes = File.ReadAllText(file);

                    Wave wave = deserializeWave(messageBytes);
                    wave.filename = file;
                    waves.Add(wave);
                }
            }

            return waves;
        }

        /// <summary>
        /// Writes to the current filename, which must already be set, replacing any existing
        /// content.
        /// </summary>
        public void saveWaveFile()
        {
            string messageBytes = serializeWave(this);
            File.WriteAllText(filename, messageBytes);
        }

        /// <summary>
        /// filename is updated before saving, so later saveWaveFile calls write to the new path.
        /// </summary>
        public void saveAsWaveFile(string filename)
        {
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }

            this.filename = filename;
            saveWaveFile();
        }

        /// <summary>
        /// Distinct keeps first occurrences in order. It also breaks the index pairing with
        /// "filter_groups", which is why getWaveFilterbyGroup reads the raw lists instead.
        /// </summary>
        public List<string> getWaveFilters()
        {
            List<string> filters = new List<string>();

            Property prop = descriptors.getProperty("filters");

            if (prop != null && prop.type == "string_list")
            {
                foreach (string s in prop.items)
                {
                    filters.Add(s);
                }
            }

            // Pretend the user didn't make a mess out of this.
            return filters.Distinct().ToList();
        }

        /// <summary>
        /// Uses the first occurrence of the group. With groups ["Voltage", "Current"] and filters
        /// ["10V", "2A"], "Current" returns "2A". A missing group, or a filters list too short to
        /// pair with it, returns an empty string.
        /// </summary>
        public string getWaveFilterbyGroup(string group)
        {
            string filter = string.Empty;
            List<string> groups = descriptors.getPropertyAsStringList("filter_groups");
            List<string> filters = descriptors.getPropertyAsStringList("filters");
            int i = groups.IndexOf(group);
            if (i >= 0 && i < filters.Count)
            {
                filter = filters[i];
            }
            return filter;
        }

        /// <summary>
        /// Groups are collected wave by wave and deduplicated, so the order is that of first
        /// appearance across the list.
        /// </summary>
        public static List<string> getWaveListFilterGroups(List<Wave> wavelist)
        {
            List<string> groups = new List<string>();
            foreach (Wave wave in wavelist)
            {
                groups.AddRange(wave.getWaveFilterGroups());
            }

            return groups.Distinct().ToList();
        }

        // Generates a list of lists of filters for the given list of waves in the SAME ORDER AS getWaveListFilterGroups
        public static List<List<string>> getWaveListFilterData(List<Wave> wavelist)
        {
            List<List<string>> filterlist = new List<List<string>>();

            List<string> groups = getWaveListFilterGroups(wavelist);

            // Result entry k holds the distinct filters paired with groups[k] in any wave. For
            // example, two waves both pairing "Voltage" with "10V" contribute "10V" once.
            foreach (string group in groups)
            {
                List<string> filters = new List<string>();


                foreach (Wave wave in wavelist)
                {
                    List<string> grouplist = wave.descriptors.getPropertyAsStringList("filter_groups");
                    List<string> filterslist = wave.descriptors.getPropertyAsStringList("filters");

                    // Combile and compress filters
                    for (int i = 0; i < grouplist.Count; i++)
                    {
                        // The Count check skips groups that have no filter at the same index when
                        // "filters" is shorter than "filter_groups".
                        if (i < filterslist.Count && grouplist[i].Equals(group) && !filters.Contains(filterslist[i]))
                        {
                            filters.Add(filterslist[i]);
                        }
                    }
                }

                filterlist.Add(filters);
            }

            return filterlist;
        }

        public List<string> getWaveFilterGroups()
        {
            List<string> groups = new List<string>();

            Property prop = descriptors.getProperty("filter_groups");

            if (prop != null && prop.type == "string_list")
            {
                foreach (string s in prop.items)
                {
                    groups.Add(s);
                }
            }

            // Pretend the user didn't make a mess out of this.
            return groups.Distinct().ToList();
        }
    }
}
