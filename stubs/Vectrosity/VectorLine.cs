// Stands in for Vectrosity's VectorLine: keeps the line's points and a live GameObject; drawing renders nothing.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public enum LineType { Continuous }

    public class VectorLine
    {
        readonly GameObject gameObject;

        // A list given with a capacity and no items is filled with Vector2.zero up to that capacity.
        public VectorLine(string name, List<Vector2> points, float width)
        {
            while (points.Count < points.Capacity) points.Add(Vector2.zero);
            points2 = points;
            lineWidth = width;
            gameObject = new GameObject(name);
        }

        public List<Vector2> points2 { get; }
        public float lineWidth { get; set; }
        public Color32 color { get; set; }
        public LineType lineType { get; set; }
        public RectTransform rectTransform { get { return gameObject.GetComponent<RectTransform>(); } }

        public void Draw() { }

        public static void Destroy(ref VectorLine line)
        {
            if (line != null) Object.Destroy(line.gameObject);
            line = null;
        }
    }
}
