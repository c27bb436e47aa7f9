// Part of the Unity engine stand-in: UnityEngine.Rect.
using System;

namespace UnityEngine
{
    /// <summary>A 2D rectangle: corner x, y and its width and height.</summary>
    [Serializable]
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}
