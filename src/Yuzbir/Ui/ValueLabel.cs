using System;
using System.Collections;
using System.Globalization;
using Velleza;

namespace Yuzbir.Ui
{
    /// <summary>
    /// A label showing a bound Value (set Key, Words and Format first): Key names what to read of
    /// it (a dictionary key, field or property; "a.b" reads on; "a,b" reads several), Words turns
    /// a read value into a word ("0=Any|1=Yes|2=No"), and Format places the values
    /// ("Bet {0} - {1}"); when nothing is read the label is empty.
    /// </summary>
    public class ValueLabel : Label
    {
        public string Key;
        public string Words;
        public string Format = "{0}";

        public object Value
        {
            set
            {
                string[] keys = Key == null ? new string[] { null } : Key.Split(',');
                var values = new object[keys.Length];
                bool any = false;
                for (int i = 0; i < keys.Length; i++)
                {
                    object v = value;
                    if (keys[i] != null)
                        foreach (string part in keys[i].Split('.'))
                            XmlLoader.RowValue(v, part, out v);
                    values[i] = Word(Convert.ToString(v, CultureInfo.InvariantCulture)) ?? v;
                    any |= v != null;
                }
                Text = any ? string.Format(CultureInfo.InvariantCulture, Format, values) : "";
            }
        }

        private string Word(string value)
        {
            if (Words != null)
                foreach (string pair in Words.Split('|'))
                    if (pair.StartsWith(value + "="))
                        return pair.Substring(value.Length + 1);
            return null;
        }
    }
}
