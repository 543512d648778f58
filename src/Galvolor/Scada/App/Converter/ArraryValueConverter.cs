/*
 * Turns three bound inputs (a data type, a value and an array flag) into display text for a
 * multi-value binding. An array value is cast to the element type that matches the data type and
 * read into a list, with the COMMA resource before each element. The list is then wrapped in the
 * ARRARY_TIP and ARRARY_END_TIP resources. A value that is not an array is shown through its own
 * ToString. A null value shows as the BytesEmpty resource, and a failed cast in the array branch
 * falls back to that same text. Writing back fills only the middle of the three binding slots.
 */
using System;
using System.Windows.Data;

namespace Galvolor.Scada.App.Converter
{
    public class ArraryValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A missing value array, or a first value that is not a DataType, yields null before
            // any other slot is read.
            if(values == null || !(values[0] is Galvolor.Scada.App.Base.DataType))
            {
                return null;
            }
            var type = (Galvolor.Scada.App.Base.DataType)values[0];
            var value = values[1];
            // The third binding supplies the array flag as a boxed bool.
            bool isArrary = (bool) values[2];
            if (value == null) 
            {
                return App.Resx.AppStrings.BytesEmpty;
            }
            if (isArrary) 
            {
                
                // If the value's array type does not match the data type, the cast fails and the
                // catch below returns the BytesEmpty text.
                try
                {
                    string str = App.Resx.AppStrings.BytesEmpty;
                    // Each branch casts to an exact element type. For example, Int32 with an int[]
                    // of {1, 2} appends the separator before each number, giving ",1,2" after the
                    // start text. A data type with no branch leaves the text as it started.
                    if (type == Galvolor.Scada.App.Base.DataType.Int32) {
                       foreach(int num in (int[]) value) 
                        {
                            str = str + App.Resx.AppStrings.COMMA + num.ToString();
                        }
                    } else if (type == Galvolor.Scada.App.Base.DataType.UInt32)
                    {
                        foreach (uint num in (uint[])value)
                        {
                            str = str + App.Resx.AppStrings.COMMA + num.ToString();
                        }
                    }
                    else if (type == Galvolor.Scada.App.Base.DataType.Int16)
                    {
                        foreach (short num in (short[])value)
                        {
                            str = str + App.Resx.AppStrings.COMMA + num.ToString();
                        }
                    }
                    else if (type == Galvolor.Scada.App.Base.DataType.UInt16)
                    {
                        foreach (ushort num in (ushort[])value)
                        {
                            str = str + App.Resx.AppStrings.COMMA + num.ToString();
                        }
                    }
                    else if (type == Galvolor.Scada.App.Base.DataType.Int64)
                    {
                        foreach (long num in (long[])value)
                        {
                            str = str + App.Resx.AppStrings.COMMA + num.ToString();
                        }
                    }
                    else if (type == Galvolor.Scada.App.Base.DataType.UInt64)
                    {
                        foreach (ulong num in (ulong[])value)
                        {
                            str = str + App.Resx.AppStrings.COMMA + num.ToString();
                        }
                    }
                    else if (type == Galvolor.Scada.App.Base.DataType.Float)
                    {
                        foreach (float num in (float[])value)
                        {
                            // Numbers are formatted with the current thread culture, not the
                            // culture passed to the converter.
                            str = str + App.Resx.AppStrings.COMMA + num.ToString();
                        }
                    }
                    else if (type == Base.DataType.Double)
                    {
                        foreach (double num in (double[])value)
                        {
                            str = str + App.Resx.AppStrings.COMMA + num.ToString();
                        }
                    }
                    else if (type == Galvolor.Scada.App.Base.DataType.Boolean)
                    {
                        foreach (bool num in (bool[])value)
                        {
                            str = str + App.Resx.AppStrings.COMMA + num.ToString();
                        }
                    }
                    else if (type == Galvolor.Scada.App.Base.DataType.String)
                    {
                        foreach (string num in (string[])value)
                        {
                            // A null string element adds only the separator, which leaves an empty
                            // slot in the list.
                            str = str + App.Resx.AppStrings.COMMA + num?.ToString();
                        }
                    }
                    else if (type == Galvolor.Scada.App.Base.DataType.SByte)
                    {
                        foreach (sbyte num in (sbyte[])value)
                        {
                            str = str + App.Resx.AppStrings.COMMA + num.ToString();
                        }
                    }
                    else if (type == Galvolor.Scada.App.Base.DataType.Byte)
                    {
                        foreach (byte num in (byte[])value)
                        {
                            str = str + App.Resx.AppStrings.COMMA + num.ToString();
                        }
                    }
                    // An empty array leaves the string empty and shows as the array markers alone.
                    if (str.Length > 0) {
                        // Dropping the first character removes the separator placed before the
                        // first element. For example, ",1,2" becomes "1,2" and then shows as the
                        // list inside the two array markers.
                        str = str.Substring(1);
                        return App.Resx.AppStrings.ARRARY_TIP + str +App.Resx.AppStrings.ARRARY_END_TIP;
                    }
                    return App.Resx.AppStrings.ARRARY_TIP + App.Resx.AppStrings.ARRARY_END_TIP;
                }
                catch (Exception) {
                    return App.Resx.AppStrings.BytesEmpty;
                }
                
            } 
            if (value == null)
            {
                return null;
            }

            // Values that are not arrays show through their own ToString, whatever their data
            // type.
            return value.ToString();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only the edited text goes back, to the value slot; the data type and array flag
            // sources get null.
            return new object[] { null,value ,null};
        }
    }
}
