/*
 * Static string helpers: quote doubling for SQL literals, an application folder lookup, filtering
 * text down to a small ASCII set, zero padding, and turning values into fixed year-month-day text
 * or into a caller-chosen date or time format. MakeString is the padding step that every date
 * formatter here calls for the month, day, hour, minute, second and millisecond parts. The date
 * methods share one pattern: a null value gives null back, and any other value goes through
 * Convert.ToDateTime, whose string parsing follows the current culture. The formatters differ in
 * how they handle a value that cannot be converted.
 */
using System;
using System.Text;
using System.Reflection;
using System.IO;

namespace NorleLor
{
    public static class GenFunctions_cls
    {
        /// <summary>
        /// Trims the text and doubles each single quote, the escape used inside SQL string
        /// literals, so " O'Neil " becomes "O''Neil". A null argument throws, because Trim is
        /// called on it directly.
        /// </summary>
        public static string ReplaceStr1(string str)
        {
            return str.Trim().Replace("'", "''");
        }

        /// <summary>
        /// Returns the process working directory, which can differ from the folder holding the
        /// executable. The entry assembly's folder is used only when reading the working directory
        /// throws.
        /// </summary>
        public static string GetApplicationPath()
        {
            try
            {
                return Directory.GetCurrentDirectory();

            }
            catch
            {
                return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            }
        }

        /// <summary>
        /// Extension method that keeps only ASCII digits, ASCII letters, '.' and '_'. Spaces,
        /// hyphens, brackets and non-ASCII letters are dropped, so "my-file (1).txt" becomes
        /// "myfile1.txt"; an empty string gives an empty string.
        /// </summary>
        public static string RemoveSpecialCharacters(this string str)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in str)
            {
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '.' || c == '_')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Left-pads with '0', one character per pass, until the length reaches intLength. For
        /// example, "7" with 2 gives "07". A string already at or over intLength, such as "123"
        /// with 2, comes back unchanged, and intLength 0 or less adds nothing.
        /// </summary>
        public static string MakeString(string strString, int intLength)
        {
            for (int loopIndex = strString.Length; loopIndex <= (intLength - 1); loopIndex++)
            {
                strString = "0" + strString;
            }
            return strString;
        }

        /// <summary>
        /// Builds year-month-day text with hyphens, so month 3 and day 5 are written "03" and "05";
        /// the year is written as is, without padding.
        /// </summary>
        public static string TranslateDate(object strValue)
        {
            string strDate = null;

            if (strValue != null)
            {
                strDate = strValue.ToString();
            }

            if (strValue != null)
            {
                System.DateTime dtmValue = default(System.DateTime);

                try
                {
                    // An unconvertible value does not fail the call: the catch substitutes the
                    // current local time, so bad input yields today's date rather than an error.
                    dtmValue = System.Convert.ToDateTime(strValue);
                }
                catch
                {
                    dtmValue = System.DateTime.Now;
                }

                strDate = dtmValue.Year + "-" + MakeString(dtmValue.Month.ToString(), 2) + "-" + MakeString(dtmValue.Day.ToString(), 2);
            }
            return strDate;
        }

        /// <summary>
        /// Same conversion and fallback as TranslateDate, followed by a space and the time as
        /// 24-hour hours, minutes and seconds, each padded to two digits.
        /// </summary>
        public static string TranslateDateTime(object strValue)
        {
            string strDate = null;

            if (strValue != null)
            {
                strDate = strValue.ToString();
            }

            if (strValue != null)
            {
                System.DateTime dtmValue = default(System.DateTime);
                try
                {
                    dtmValue = System.Convert.ToDateTime(strValue);
                }
                catch
                {
                    dtmValue = System.DateTime.Now;
                }

                strDate = dtmValue.Year + "-" + MakeString(dtmValue.Month.ToString(), 2) + "-" + MakeString(dtmValue.Day.ToString(), 2) + " " + MakeString(dtmValue.Hour.ToString(), 2) + ":" + MakeString(dtmValue.Minute.ToString(), 2) + ":" + MakeString(dtmValue.Second.ToString(), 2);
            }
            return strDate;
        }

        /// <summary>
        /// Same as TranslateDateTime, plus a dot and the milliseconds padded to three digits, so 7
        /// ms is written ".007".
        /// </summary>
        public static string TranslateDateTime_Millseconds(object strValue)
        {
            string strDate = null;

            if (strValue != null)
            {
                strDate = strValue.ToString();
            }

            if (strValue != null)
            {
                System.DateTime dtmValue = default(System.DateTime);

                try
                {
                    dtmValue = System.Convert.ToDateTime(strValue);
                }
                catch
                {
                    dtmValue = System.DateTime.Now;
                }

                strDate = dtmValue.Year + "-" + MakeString(dtmValue.Month.ToString(), 2) + "-" + MakeString(dtmValue.Day.ToString(), 2) + " " + MakeString(dtmValue.Hour.ToString(), 2) + ":" + MakeString(dtmValue.Minute.ToString(), 2) + ":" + MakeString(dtmValue.Second.ToString(), 2) + "." + MakeString(dtmValue.Millisecond.ToString(), 3);
            }
            return strDate;
        }

        /// <summary>
        /// strType picks the output: "DT" gives the date only, "TT" the time only and "DTT" date
        /// and time. "DTS" builds both parts and reaches the final else branch, which gives the
        /// same result as "DTT". Any failure returns strValue.ToString(). This includes an
        /// unconvertible value and an unknown strType, which leaves both parts empty so that " "
        /// cannot be converted.
        /// </summary>
        public static string FormatDateTime(object strValue, string strDateFormat = "", string strType = "DTT")
        {
            try
            {
                string strDATE = string.Empty;
                string strTime = string.Empty;
                string strResult = string.Empty;
                string strSpliter = "-";

                if (strValue == null)
                {
                    return null;
                }

                // Unlike the Translate methods, a value that cannot be converted throws here and
                // lands in the catch, which returns the input's own text.
                DateTime dtmValue = System.Convert.ToDateTime(strValue);

                // Later checks override earlier ones, so a format containing both "/" and " " uses
                // a space, and a format with none of them keeps "-". The separator only shapes the
                // intermediate text, which is parsed again below.
                if (strDateFormat.Contains("/"))
                {
                    strSpliter = "/";
                }
                if (strDateFormat.Contains("-"))
                {
                    strSpliter = "-";
                }
                if (strDateFormat.Contains("."))
                {
                    strSpliter = ".";
                }
                if (strDateFormat.Contains(" "))
                {
                    strSpliter = " ";
                }

                if (strType == "DT" || strType == "DTT" || strType == "DTS")
                {
                    // The date part is rebuilt with the chosen separator and two-digit month and
                    // day, so it can be parsed again below together with the time part.
                    strDATE = dtmValue.Year + strSpliter + MakeString(dtmValue.Month.ToString(), 2) + strSpliter + MakeString(dtmValue.Day.ToString(), 2);
                }

                if (strType == "TT" || strType == "DTT" || strType == "DTS")
                {
                    strTime = MakeString(dtmValue.Hour.ToString(), 2) + ":" + MakeString(dtmValue.Minute.ToString(), 2) + ":" + MakeString(dtmValue.Second.ToString(), 2);
                }

                if (strType == "DTT" || strType == "DT")
                {
                    if (strType == "DTT")
                    {
                        // The rebuilt text is parsed again and formatted with the invariant
                        // culture. An empty strDateFormat acts as the general "G" pattern, giving
                        // MM/dd/yyyy HH:mm:ss.
                        strResult = System.Convert.ToDateTime(strDATE + " " + strTime).ToString(strDateFormat, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else if (strType == "DT")
                    {
                        strResult = System.Convert.ToDateTime(strDATE).ToString(strDateFormat, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                else if (strType == "TT")
                {
                    // Only the eight exact format strings below are recognised; any other,
                    // including an empty one, goes to the 24-hour default. The lowercase hh cases
                    // add an AM/PM designator, so 14:05 with "hh:mm" gives "02:05 PM", and "hhmm"
                    // gives "0205 PM".
                    switch (strDateFormat)
                    {
                        case "HH:mm:ss":
                            {
                                strTime = System.Convert.ToDateTime(strTime).ToString("HH:mm:ss");
                                break;
                            }
                        case "HH:mm":
                            {
                                strTime = System.Convert.ToDateTime(strTime).ToString("HH:mm");
                                break;
                            }
                        case "hh:mm:ss":
                            {
                                strTime = System.Convert.ToDateTime(strTime).ToString("hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
                                break;
                            }
                        case "hh:mm":
                            {
                                strTime = System.Convert.ToDateTime(strTime).ToString("hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);
                                break;
                            }
                        case "HHmm":
                            {
                                strTime = System.Convert.ToDateTime(strTime).ToString("HHmm", System.Globalization.CultureInfo.InvariantCulture);
                                break;
                            }
                        case "HHmmss":
                            {
                                strTime = System.Convert.ToDateTime(strTime).ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                                break;
                            }
                        case "hhmm":
                            {
                                strTime = System.Convert.ToDateTime(strTime).ToString("hhmm tt", System.Globalization.CultureInfo.InvariantCulture);
                                break;
                            }
                        case "hhmmss":
                            {
                                strTime = System.Convert.ToDateTime(strTime).ToString("hhmmss tt", System.Globalization.CultureInfo.InvariantCulture);
                                break;
                            }
                        default:
                            {
                                strTime = System.Convert.ToDateTime(strTime).ToString("HH:mm:ss");
                                break;
                            }
                    }

                    strResult = strTime;
                }
                else
                {
                    // Reached for "DTS", and for an unknown strType, where both parts are empty
                    // and the conversion throws.
                    strResult = System.Convert.ToDateTime(strDATE + " " + strTime).ToString(strDateFormat, System.Globalization.CultureInfo.InvariantCulture);
                }
                return strResult;

            }
            catch
            {
                // strValue is not null here, since a null value returns before anything in the try
                // block can throw.
                return strValue.ToString();
            }
        }
    }
}
