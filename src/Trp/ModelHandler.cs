/*
 * Maps each DataTable row onto a new T by reflection, matching each column name to a public
 * property of exactly that name. Each cell is converted according to the property's type name.
 * Double and Decimal are parsed in the invariant culture, and any other listed type uses its
 * Convert method. A null table or one with no rows returns null, not an empty list, so callers
 * must check before indexing or iterating.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace DorveTia.IO.Src.Trp
{
    public static class ModelHandler
    {
        /// <summary>
        /// 填充对象列表：用DataTable填充实体类
        /// </summary>
        public static IList<T> FillModeList<T>(DataTable dt) where T : new()
        {
            // 确认参数有效
            if (dt == null || dt.Rows.Count == 0)
            {
                return null;
            }

            var modelList = new List<T>();
            DataTable table = dt;
            {
                foreach (DataRow row in table.Rows)
                {
                    T model = new T(); //当前循环中的实体类
                    for (int i = 0; i < row.Table.Columns.Count; i++)
                    {
                        // GetProperty is case-sensitive, so a column named Lat does not fill lat.
                        // Unmatched columns and DBNull cells leave the property at its default.
                        var propertyInfo = model.GetType().GetProperty(row.Table.Columns[i].ColumnName);
                        if (propertyInfo != null && row[i] != DBNull.Value)
                            try
                            {
                                // A failed conversion is swallowed, so that property keeps its
                                // default and the row is still added.
                                switch (propertyInfo.PropertyType.ToString())
                                {
                                    case "System.String":
                                        propertyInfo.SetValue(model, Convert.ToString(row[i]), null);
                                        break;
                                    case "System.Int32":
                                        propertyInfo.SetValue(model, Convert.ToInt32(row[i]), null);
                                        break;
                                    case "System.Int64":
                                        propertyInfo.SetValue(model, Convert.ToInt64(row[i]), null);
                                        break;
                                    case "System.DateTime":
                                        // Convert.ToDateTime parses strings using the current
                                        // culture.
                                        propertyInfo.SetValue(model, Convert.ToDateTime(row[i]), null);
                                        break;
                                    case "System.Boolean":
                                        propertyInfo.SetValue(model, Convert.ToBoolean(row[i]), null);
                                        break;
                                    case "System.Double":
                                        // The invariant culture reads the text 39.5 as 39.5,
                                        // whatever the machine's decimal separator.
                                        propertyInfo.SetValue(model, Convert.ToDouble(row[i], CultureInfo.InvariantCulture), null);
                                        break;
                                    case "System.Decimal":
                                        propertyInfo.SetValue(model, Convert.ToDecimal(row[i], CultureInfo.InvariantCulture), null);
                                        break;
                                    default:
                                        // Reached for unlisted types, such as Single or any
                                        // nullable type. SetValue then needs the cell's runtime
                                        // type to fit the property.
                                        propertyInfo.SetValue(model, row[i], null);
                                        break;
                                }
                            }
                            catch (Exception )
                            {
                            }
                    }
                    modelList.Add(model);
                }
                return modelList;
            }
        }
    }
}
