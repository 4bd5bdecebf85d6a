/*
 * Holds one named value whose type tag, such as "string", "double", "bool" or "string_list", tells
 * PropertyList's getters how to read the untyped items list. DeepCopy gives the copy its own items
 * list, but the elements are the same references, so mutable elements like string arrays stay
 * shared.
 */
using System;
using System.Collections.Generic;

namespace SWG_Wave
{
    public class Property
    {
        public string name;
        public string type;
        public List<object> items;

        public Property()
        {
            name = string.Empty;
            type = "null";
            items = new List<object>();
        }

        public Property DeepCopy()
        {
            Property other = (Property)this.MemberwiseClone();
            other.name = name != null ? string.Copy(name) : string.Empty;
            other.type = type != null ? string.Copy(type) : "null";

            List<object> objects = new List<object>();
            try
            {
                foreach (var item in items)
                {
                    objects.Add(item);
                }

                other.items = objects;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            return other;
        }

        /// <summary>
        /// Returns -1 when no item matches; value must not be null, because Equals is called on it.
        /// </summary>
        public int getItemIndex(object value)
        {
            return items.FindIndex(x => value.Equals(x));
        }
    }
}
