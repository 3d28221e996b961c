/*
 * Static formatting helpers for logging: objects, dictionaries and collections become readable
 * text, byte counts become scaled units, and strings become one byte per character. ObjectAsString
 * recurses through nested collections and dictionaries.
 */
using System;
using System.Collections;
using System.Text;

namespace Gurock.SmartInspect
{
    internal class Utils
    {
        private Utils()
        {

        }

        /// <summary>
        /// Dictionaries are checked first because IDictionary also implements ICollection; null
        /// becomes "&lt;null&gt;" and other objects give their trimmed ToString text.
        /// </summary>
        public static string ObjectAsString(object o)
        {
            if (o != null)
            {
                IDictionary d = (o as IDictionary);
                if (d != null)
                {
                    return(ConvertDictionary(d));
                }

                ICollection c = (o as ICollection);
                if (c != null)
                {
                    return(ConvertCollection(c));
                }

                return(o.ToString().Trim());
            }
            else
            {
                return("<null>");
            }
        }

        private static string ConvertCollection(ICollection c)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");

            if (c.Count > 0)
            {
                foreach (object o in c)
                {
                    // The "<cycle>" marker is used only when an element is the collection itself.
                    sb.Append((o == c ? "<cycle>" : ObjectAsString(o)) + ", ");
                }
                // Drops the trailing ", " after the last element; an empty collection gives "[]".
                sb.Length -= 2;
            }

            sb.Append("]");

            return(sb.ToString());
        }

        private static string ConvertDictionary(IDictionary d)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");

            if (d.Count > 0)
            {
                foreach (object o in d.Keys)
                {
                    object value = d[o];
                    sb.Append((o == d ? "<cycle>" : ObjectAsString(o)) + "=" + (value == d ? "<cycle>" : ObjectAsString(value)) + ", ");
                }
                sb.Length -= 2;
            }

            sb.Append("}");

            return(sb.ToString());
        }

        /// <summary>
        /// Divides by 1024 at most three times, so 1536 gives "1.5 KB" and anything from 1 GB up
        /// stays in GB, e.g. 5 TB prints "5120 GB".
        /// </summary>
        public static string ByteAmountAsString(long n)
        {
            int i = 0;
            double d = n;

            while ((d >= 1024.0) && (i < 3))
            {
                d /= 1024.0;
                i ++;
            }

            String s = d.ToString("0.##");

            switch (i)
            {
                case 0:
                    s += " Bytes";
                    break;

                case 1:
                    s += " KB";
                    break;

                case 2:
                    s += " MB";
                    break;

                case 3:
                    s += " GB";
                    break;
            }

            return s;
        }

        public static byte[] StringAsByteArray(string s)
        {
            byte[] result = null;

            if (s != null)
            {
                int l = s.Length;
                result = new byte[l];

                for (int i = 0; i < l; i ++)
                {
                    // The cast keeps only the low 8 bits of each UTF-16 character.
                    result[i] = (byte)s[i];
                }
            }

            return result;
        }
    }
}
