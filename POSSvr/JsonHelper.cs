/*
 * Parses JSON text into plain .NET values, turning objects into Dictionary<string, object>, arrays
 * into List<object> and everything else into the raw JValue value, recursively.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace POSSvr
{
	public static class JsonHelper
	{
		public static object Deserialize(string json)
		{
			return ToObject(JToken.Parse(json));
		}

		private static object ToObject(JToken token)
		{
			switch (token.Type)
			{
				case JTokenType.Object:
					return token.Children<JProperty>()
								.ToDictionary(prop => prop.Name,
											  prop => ToObject(prop.Value));

				case JTokenType.Array:
					return token.Select(ToObject).ToList();

				default:
					return ((JValue)token).Value;
			}
		}
	}
}
