/*
 * Builds the text for a key/value list viewer, one escaped "key=value" line per entry ending in
 * CRLF. The typed overloads convert their value with Convert.ToString and pass it to the string
 * overload.
 */
using System;

namespace Gurock.SmartInspect
{
	public class ValueListViewerContext : ListViewerContext
    {
        public ValueListViewerContext() : 
            base(ViewerId.ValueList)
        {
        }

        /// <summary>
        /// Lets subclasses reuse this key/value formatting under a different viewer id.
        /// </summary>
        protected ValueListViewerContext(ViewerId vi) : 
            base(vi)
        {
        }

        /// <summary>
        /// A null key appends nothing; a null value still writes "key=" and the line break.
        /// </summary>
        public void AppendKeyValue(string key, string value)
        {
            if (key != null)
            {
                AppendText(EscapeItem(key));
                AppendText("=");

                if (value != null)
                {
                    AppendText(EscapeItem(value));
                }

                AppendText("\r\n");
            }
        }

        public void AppendKeyValue(string key, char value)
        {
            AppendKeyValue(key, Convert.ToString(value));
        }

        public void AppendKeyValue(string key, byte value)
        {
            AppendKeyValue(key, Convert.ToString(value));
        }

        public void AppendKeyValue(string key, Int16 value)
        {
            AppendKeyValue(key, Convert.ToString(value));
        }

        public void AppendKeyValue(string key, int value)
        {
            AppendKeyValue(key, Convert.ToString(value));
        }

        public void AppendKeyValue(string key, Int64 value)
        {
            AppendKeyValue(key, Convert.ToString(value));
        }

        /// <summary>
        /// Number and date text follows the current culture, so 1.5 may appear as "1,5".
        /// </summary>
        public void AppendKeyValue(string key, float value)
        {
            AppendKeyValue(key, Convert.ToString(value));
        }

        public void AppendKeyValue(string key, double value)
        {
            AppendKeyValue(key, Convert.ToString(value));
        }

        public void AppendKeyValue(string key, decimal value)
        {
            AppendKeyValue(key, Convert.ToString(value));
        }

        public void AppendKeyValue(string key, DateTime value)
        {
            AppendKeyValue(key, Convert.ToString(value));
        }

        public void AppendKeyValue(string key, bool value)
        {
            AppendKeyValue(key, Convert.ToString(value));
        }

        public void AppendKeyValue(string key, object value)
        {
            // Convert.ToString returns an empty string for null, so a null object gives "key=".
            AppendKeyValue(key, Convert.ToString(value));
        }

        /// <summary>
        /// Virtual so subclasses can change escaping; here backslash and equals are passed as the
        /// characters EscapeLine treats specially.
        /// </summary>
        public virtual string EscapeItem(string item)
        {
            return ListViewerContext.EscapeLine(item, "\\=");
        }
	}
}
