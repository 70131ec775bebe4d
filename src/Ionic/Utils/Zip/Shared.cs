/*
 * Five exception types in the zip namespace, told apart only by their type: BadPassword, BadRead,
 * BadCrc, SfxGeneration and BadState. None adds data of its own; each offers a parameterless
 * constructor plus one that hands a message to the base Exception.
 */
using System;

namespace Ionic.Utils.Zip
{
    public class BadPasswordException : Exception
    {
        public BadPasswordException() { }

        public BadPasswordException(String message) : base(message) { }
    }

    public class BadReadException : Exception
    {
        public BadReadException() { }

        public BadReadException(String message) : base(message) { }
    }

    public class BadCrcException : Exception
    {
        public BadCrcException() { }

        public BadCrcException(String message) : base(message) { }
    }

    public class SfxGenerationException : Exception
    {
        public SfxGenerationException() { }

        public SfxGenerationException(String message) : base(message) { }
    }

    public class BadStateException : Exception
    {
        public BadStateException() { }

        public BadStateException(String message) : base(message) { }
    }
}
