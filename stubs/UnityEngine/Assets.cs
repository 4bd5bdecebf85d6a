// Stands in for Unity's asset types and lookups: Sprite, Font, Resources, Camera, TextAnchor.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Sprite : Object { }

    public class Font : Object { }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> builtin = new Dictionary<(Type, string), Object>();

        /// <summary>
        /// Any type and path gives an empty object, made once and named after the file, where Unity
        /// loads its real built-in asset.
        /// </summary>
        public static Object GetBuiltinResource(Type type, string path)
        {
            lock (builtin)
            {
                if (!builtin.TryGetValue((type, path), out var asset))
                {
                    asset = (Object)Activator.CreateInstance(type);
                    asset.name = System.IO.Path.GetFileNameWithoutExtension(path);
                    builtin[(type, path)] = asset;
                }
                return asset;
            }
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main { get { return Object.FindObjectsOfType<Camera>().FirstOrDefault(); } }
    }
}
