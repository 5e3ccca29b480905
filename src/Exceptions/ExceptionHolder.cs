using System;

namespace TORTEZA.Exceptions
{
    /// <summary>
    /// Thrown by a reader that cannot take its source; ERROR_MESSAGE says why.
    /// </summary>
    public class ExceptionHolder : Exception
    {
        public enum READER_NAME_HOLDER { ChilkatMailAnalyser }

        public string ERROR_MESSAGE;
        public READER_NAME_HOLDER READER_NAME;
    }
}
