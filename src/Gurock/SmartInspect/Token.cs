/*
 * Abstract base for a format token: subclasses implement Expand to render a log entry as text,
 * while the token keeps its raw value, options and width. Indent is false unless overridden.
 */
using System;

namespace Gurock.SmartInspect
{
    public abstract class Token
    {
        private String fValue;
        private String fOptions;
        private int    fWidth;

        public abstract String Expand(LogEntry logEntry);

        public String Value
        {
            set { fValue = value; }
            get { return fValue; }
        }

        public String Options
        {
            set { fOptions = value; }
            get { return fOptions; }
        }

        public virtual bool Indent
        {
            get { return false; }
        }

        public int Width
        {
            set { fWidth = value; }
            get { return fWidth; }
        }
    }
}
