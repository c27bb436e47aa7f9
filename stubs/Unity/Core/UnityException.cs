// Part of the Unity engine stand-in: the exception type the engine throws (the capture pointer catches it around
// setting a tag). Tags are not checked against a tag list here, so nothing throws it.
using System;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
