/*
 * Read-only Json.NET converters that build DbItem and DbItems from JSON, turning every integer and
 * floating number into a decimal. Both report CanWrite false and throw if asked to write.
 */
using Newtonsoft.Json;
using System;
using POSLib;
using RecordsList = POSSvr.DbItems;
using System.Linq;

namespace POSSvr
{
    public class ForceDecimalConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DbItem);
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            DbItem r = new DbItem();
            // The first Read steps from the object start onto the first property name. Each pass
            // reads a value and then moves to the next name, and the loop ends on the closing
            // token. Example: {"a":1,"b":2.5} gives a = 1m and b = 2.5m.
            reader.Read();
            while (reader.TokenType == JsonToken.PropertyName)
            {
                string name = reader.Value as string;
                reader.Read();
                object o;
                // Other values, nested objects and arrays included, go through the serializer,
                // which leaves the reader on that value's last token.
                if (reader.TokenType == JsonToken.Float)
                    o = Convert.ToDecimal(reader.Value);
                else if (reader.TokenType == JsonToken.Integer)
                    o = Convert.ToDecimal(reader.Value);
                else
                    o = serializer.Deserialize(reader);
                r.Add(name, o);
                reader.Read();
            }
            return r;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }

    public class ForceDecimalDbItemsConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DbItems);
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            DbItems r = new DbItems();
            reader.Read();
            string name = reader.Value as string;
            int index;

            // A first property name that parses as an integer means an index-keyed object such as
            // {"0":{...},"1":{...}}, whose values become items in the order they are read.
            if (int.TryParse(name, out index))
            {
                while (reader.TokenType == JsonToken.PropertyName)
                {
                    name = reader.Value as string;
                    reader.Read();
                    DbItem item = serializer.Deserialize<DbItem>(reader);
                    r.items.Add(item);
                    reader.Read();
                }
            } else
            {
                while (reader.TokenType == JsonToken.PropertyName)
                {
                    name = reader.Value as string;
                    reader.Read();
                    // Otherwise an array value becomes the item list, and any other value is
                    // assigned by reflection to the public property with that name.
                    if (reader.TokenType == JsonToken.StartArray)
                    {
                        r.items = serializer.Deserialize<DbItem[]>(reader).ToList();
                    }
                    else
                    {
                        System.Reflection.PropertyInfo propertyInfo = r.GetType().GetProperty(name); // Get the PropertyInfo object, to set the property.
                        propertyInfo.SetValue(r, reader.Value, null);
                    }

                    reader.Read();
                }
            }

            // count is always reset to the number of items read.
            r.count = r.items.Count;
            return r;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
