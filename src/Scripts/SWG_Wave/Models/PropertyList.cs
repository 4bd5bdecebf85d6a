/*
 * Keeps an ordered list of named Property entries and reads and writes them by name. Lookups
 * return the first entry with an exactly equal name. The typed getters read a value only when the
 * entry's type tag matches. When the name is missing or the tag differs, they fall back to an
 * empty string, 0, false or an empty array or list. setProperty either refills an existing entry
 * in place or appends a new one, choosing the tag from the value's runtime type. The tag is the
 * link between writers and readers, so a wrong tag makes getters silently return defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SWG_Wave
{
    public class PropertyList : List<Property>
    {
        public PropertyList()
        { }

        /// <summary>
        /// Null entries are copied as null, since the ?. skips DeepCopy for them; if copying
        /// throws, the exception is printed and the entries copied so far are returned.
        /// </summary>
        public PropertyList DeepCopy()
        {
            PropertyList other = new PropertyList();
            try
            {
                foreach (Property property in this)
                {
                    other.Add(property?.DeepCopy());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return other;
        }

        /// <summary>
        /// Null entries are skipped here, so searches over a list containing nulls don't throw; the
        /// comparison is exact and case-sensitive.
        /// </summary>
        bool MatchName(Property p, string name)
        {
            if (p != null && p.name == name)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// List.Find returns null when nothing matches, and only the first of any duplicate names
        /// is ever seen.
        /// </summary>
        public Property getProperty(string name)
        {
            return Find((Property property) =>
            {
                return MatchName(property, name);
            });
        }

        public int getPropertyIndex(string name)
        {
            return FindIndex((Property property) =>
            {
                return MatchName(property, name);
            });
        }

        /// <summary>
        /// Scalar getters read only items[0], so an entry tagged "string" must hold at least one
        /// item. Most strings are lowercased so callers can compare against lowercase literals: a
        /// "type" value of "Periodic" comes back as "periodic". The value is left as stored when
        /// the name is "name", ends in "_sweep_type" or "_path", or contains "lan_". It is also
        /// left as stored when the value is exactly "AWG" or "DC".
        /// </summary>
        public string getPropertyAsString(string name)
        {
            string string_result = string.Empty;
            Property property = getProperty(name);
            if (property != null)
            {
                if (property.type == "string")
                {
                    string_result = (string)property.items[0];

                    if (name != "name"
                      && string_result != "AWG"
                      && string_result != "DC"
                      && !name.EndsWith("_sweep_type")
                      && !name.EndsWith("_path")
                      && !name.Contains("lan_"))
                    {
                        string_result = string_result.ToLower();
                    }
                }
            }

            return string_result;
        }

        private double DoubleObject(object stringOrNumber)
        {
            double result = 0;
            if (!(stringOrNumber is string)
                || !string.IsNullOrEmpty((string)stringOrNumber)
                )
            {
                try
                {
                    result = Convert.ToDouble(stringOrNumber, CultureInfo.InvariantCulture);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }
            }

            return result;
        }

        /// <summary>
        /// setProperty stores int, long and float values under the "double" tag without converting
        /// them, so DoubleObject does the conversion here.
        /// </summary>
        public double getPropertyAsDouble(string name)
        {
            double double_result = 0;
            Property property = getProperty(name);
            if (property != null)
            {
                if (property.type == "double")
                {
                    double_result = DoubleObject(property.items[0]);
                }
            }

            return double_result;
        }

        /// <summary>
        /// Accepts any tag starting with "double" as well as "string_array", converting each
        /// element separately. An element that can't be read becomes 0 rather than aborting the
        /// whole array. A missing or differently tagged entry yields an empty array, not null.
        /// </summary>
        public double[] getPropertyAsDoubleArray(string name)
        {
            Property property = getProperty(name);
            if (property != null)
            {
                if (property.type.StartsWith("double") || property.type == "string_array")
                {
                    double[] results = new double[property.items.Count];
                    for (int i = 0; i < property.items.Count; i++)
                    {
                        results[i] = DoubleObject(property.items[i]);
                    }
                    return results;
                }
            }
            return new double[0];
        }

        /// <summary>
        /// The cast requires items[0] to be a boxed bool, which both setters store under the "bool"
        /// tag.
        /// </summary>
        public bool getPropertyAsBool(string name)
        {
            bool bool_result = false;
            Property property = getProperty(name);
            if (property != null)
            {
                if (property.type == "bool")
                {
                    bool_result = (bool)property.items[0];
                }
            }
            return bool_result;
        }

        /// <summary>
        /// Copies the items into a new list, so callers can change the result without touching the
        /// stored property.
        /// </summary>
        public List<string> getPropertyAsStringList(string name)
        {
            List<string> list = new List<string>();
            Property property = getProperty(name);

            if (property != null)
            {
                if (property.type == "string_list")
                {
                    foreach (string s in property.items)
                    {
                        list.Add(s);
                    }
                }
            }

            return list;
        }

        private void addProperty(Property property)
        {
            this.Add(property);
        }

        /// <summary>
        /// Builds a new entry and picks its tag from the value's runtime type; string is tested
        /// first. Numbers are stored unconverted under "double". Lists and arrays are spread into
        /// items one element per item. A string[][] keeps each inner array as a single item. This
        /// appends without checking for an existing name, so callers go through setProperty to
        /// avoid duplicates.
        /// </summary>
        private void addProperty(string name, object value)
        {
            Property property = new Property();
            property.name = name;

            if (value is string)
            {
                property.type = "string";
                property.items.Add(value);
            }
            else if (value is double || value is float || value is int || value is long)
            {
                property.type = "double";
                property.items.Add(value);
            }
            else if (value is bool)
            {
                property.type = "bool";
                property.items.Add(value);
            }
            else if (value is List<string>)
            {
                property.type = "string_list";
                foreach (string s in (List<string>)value)
                {
                    property.items.Add(s);
                }
            }
            else if (value is string[])
            {
                property.type = "string_array";
                foreach (string s in (string[])value)
                {
                    property.items.Add(s);
                }
            }
            else if (value is String[][])
            {
                property.type = "string_array_array";
                foreach (string[] sArr in (string[][])value)
                {
                    property.items.Add(sArr);
                }
            }
            else
            {
                Console.WriteLine("Failed to figure out type of: " + value);
                Console.WriteLine("Falling back to dictionary...");
                // Unrecognised values are rescued only for the name "monitor", which is coerced to
                // bool; any other name keeps the constructor's "null" tag with the raw value as
                // its single item.
                switch (name)
                {
                    case ("monitor"):
                        Console.WriteLine("Property:    Monitor Type:   bool");
                        property.type = "bool";
                        property.items.Add(Convert.ToBoolean(value));
                        break;
                    default:
                        Console.WriteLine("PROPERTY NOT FOUND IN DICTIONARY, TYPE WILL BE NULL!!!");
                        property.items.Add(value);
                        break;
                }
            }

            this.Add(property);
        }

        /// <summary>
        /// An existing entry is cleared and refilled. Only the string, number, bool and fallback
        /// branches reset its tag. The list and array branches keep the old tag, so refilling a
        /// "string_list" entry with a List&lt;string&gt; leaves it a "string_list".
        /// </summary>
        public void setProperty(string name, object value)
        {
            Property property = getProperty(name);
            if (property != null)
            {
                property.items.Clear();
                if (value is string)
                {
                    property.type = "string";
                    property.items.Add(value);
                }
                else if (value is double || value is float || value is int || value is long)
                {
                    property.type = "double";
                    property.items.Add(value);
                }
                else if (value is bool)
                {
                    property.type = "bool";
                    property.items.Add(value);
                }
                else if (value is List<string>)
                {
                    foreach (string s in (List<string>)value)
                    {
                        property.items.Add(s);
                    }
                }
                else if (value is List<int>)
                {
                    foreach (int i in (List<int>)value)
                    {
                        property.items.Add(i);
                    }
                }
                else if (value is List<double>)
                {
                    foreach (double d in (List<double>)value)
                    {
                        property.items.Add(d);
                    }
                }
                else if (value is List<object>)
                {
                    foreach (object o in (List<object>)value)
                    {
                        property.items.Add(o);
                    }
                }
                else if (value is string[])
                {
                    foreach (string s in (string[])value)
                    {
                        property.items.Add(s);
                    }
                }
                else if (value is string[][])
                {
                    foreach (string[] sArr in (string[][])value)
                    {
                        property.items.Add(sArr);
                    }
                }
                else if (value is double[])
                {
                    foreach (double d in (double[])value)
                    {
                        property.items.Add(d);
                    }
                }
                else
                {
                    property.type = "null";
                    property.items.Add(value);
                }

                // The entry is the same object already in the list, so this removes and reinserts
                // it at its own index and its position is unchanged.
                replaceProperty(property);
            }
            else
            {
                // New names go through addProperty, which has no branch for List<int>,
                // List<double>, List<object> or double[], so such values land in its fallback.
                addProperty(name, value);
            }
        }

        /// <summary>
        /// For name "frequency" this writes both "start_frequency" and "end_frequency", the pair
        /// SegmentList reads to decide which segment covers a frequency.
        /// </summary>
        public void setPropertyPair(string name, object value)
        {
            setProperty("start_" + name, value);
            setProperty("end_" + name, value);
        }

        /// <summary>
        /// Swaps in the given entry at the index of the first entry with the same name, keeping
        /// list order; when no entry has that name nothing happens and nothing is added.
        /// </summary>
        public void replaceProperty(Property property)
        {
            int index = getPropertyIndex(property.name);
            if (index >= 0)
            {
                this.RemoveAt(index);
                this.Insert(index, property);
            }
        }
    }
}
