/*
 * Holds one record as a string-keyed dictionary whose indexer also reaches public properties of
 * subclasses by reflection, converting values to each property's type. ExtractItemOfType projects
 * the record onto a table's schema columns, and Merge folds other items into it. DbItems wraps a
 * list of rows with count, offset and limit for JSON responses.
 */
using Nancy.Extensions;
using Nancy.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Reflection;

namespace POSSvr
{
	[JsonConverter(typeof(ForceDecimalConverter))]
	public class DbItem : Dictionary<string, object>
	{
		public DbItem()
		{
		}
		public DbItem(IDictionary<string, object> dictionary) : base(dictionary)
		{
		}
		public static bool IsEmpty(object o)
		{
			return o == null || o is DBNull || (o is string && ((string)o).Trim() == "");
		}
		public static bool IsTrue(object o)
		{
			return o != null && o.ToString().ToLower() == "true";
		}
		/// <summary>
		/// For each schema column of tableName, looks up the value under its model column name.
		/// When that value is null and defaultValues is set, a column with a default gets
		/// DateTime.Now if IsNowDate says so, or else its stored default. Columns with neither are
		/// left out.
		/// </summary>
		public virtual DbItem ExtractItemOfType(string tableName, bool defaultValues)
		{
            DbItem result = new DbItem();
			List<string> f = new List<string>(Server.schema.tables[tableName].columns.Keys);
			object val;
			foreach (string name in f)
			{
				string key = Server.schema.tables[tableName].GetModelColumn(name);
                // The indexer returns null for absent keys instead of throwing, so missing fields
                // fall through to the default branch.
                if ((val = this[key]) != null)
				{
					result[key] = val;
				}
				else if (defaultValues && Server.schema.tables[tableName].columns[name]?.defaultValue != null)
				{
					if (Server.schema.tables[tableName].columns[name].IsNowDate())
					{
						result[key] = DateTime.Now;
					}
					else
					{
						result[key] = Server.schema.tables[tableName].columns[name].defaultValue;
					}
				}
			}
			return result;
        }

		/// <summary>
		/// With overwrite false, only keys whose current value is null or absent are filled. DBNull
		/// becomes null. mergeTypeFields also copies the public fields of item's runtime type.
		/// </summary>
		public virtual void Merge(DbItem item, bool overwrite = true, bool mergeTypeFields = false)
		{
			if (item == null)
				return;
			foreach (KeyValuePair<string, object> p in item)
				if (overwrite || this[p.Key] == null)
				{
					if (p.Value is DBNull)
						this[p.Key] = null;
					else
						this[p.Key] = p.Value;
				}
			if (mergeTypeFields)
			{
				FieldInfo[] fields = item.GetType().GetFields();
				foreach (FieldInfo field in fields)
				{
					if (overwrite || this[field.Name] == null)
					{
						this[field.Name] = field.GetValue(item);
					}
				}
			}
		}
		/// <summary>
		/// This indexer hides Dictionary's own, so code holding a Dictionary&lt;string, object&gt;
		/// reference bypasses the property lookup below.
		/// </summary>
		public object this[string key]
		{
			get
			{
				if (ContainsKey(key))
				{
					return base[key];
				}
				else
				{
					return GetType().GetProperty(key)?.GetValue(this, null);
				}
			}

			set
			{
				PropertyInfo p = null;

				if ((p = GetType().GetProperty(key)) != null)
				{   // If property, then set value directly                    
					object val = value;
					if (p.PropertyType == typeof(string))
					{
						val = val == null ? null : val.ToString();
					}
					else if (p.PropertyType == typeof(decimal))
					{
						// Convert.ToDecimal(null) yields 0, so assigning null to a decimal
						// property stores 0. A non-numeric string throws FormatException.
						val = Convert.ToDecimal(val);
					}
					else if (p.PropertyType == typeof(int))
					{
						val = Convert.ToInt32(val);
					}
					else if (p.PropertyType == typeof(long))
					{
						val = Convert.ToInt64(val);
					}
					else if (p.PropertyType == typeof(double))
					{
						val = Convert.ToDouble(val);
					}
					p.SetValue(this, val, null);
				} 
				else
				{   // Use default implementation if not found in properties
					base[key] = value;
				}
			}

		}
		public override string ToString()
		{
			return JsonConvert.SerializeObject(this);
		}
		public virtual string ToFormatedString()
		{
			return JsonConvert.SerializeObject(this, Formatting.Indented);
		}
		public virtual Nancy.Response ToResponse()
		{
			return ToString();
		}
	}

	[JsonConverter(typeof(ForceDecimalDbItemsConverter))]
	public class DbItems
	{
		public long count { get; set; }
		public long offset { get; set; }
		public long limit {get; set;}
		public List<DbItem> items { get; set; }

		public DbItems()
		{
			items = new List<DbItem>();
		}
		/// <summary>
		/// offset and limit are dynamic, so null values can arrive here. They become 0 and -1.
		/// </summary>
		public DbItems(long count, dynamic offset, dynamic limit, DataTable table)
		{
			this.count = count;
			this.offset = offset ?? 0;
			this.limit = limit ?? -1;
			items = PosServerUtils.DataTableToRowsList(table);
		}

		public void Add(DbItem item)
		{
			items.Add(item);
			// count is reset to the list size, replacing any total given to the other constructor.
			this.count = items.Count;
		}

		public Nancy.Response ToResponse()
		{
			return new Nancy.Responses.JsonResponse<DbItems>(this, new Nancy.Responses.DefaultJsonSerializer());
		}

	}

	public class EmptyTableException: Exception
    {
		public EmptyTableException()
        {

        }
    }
}
