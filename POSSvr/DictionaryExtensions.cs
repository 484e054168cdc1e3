/*
 * Extension helpers: Clone makes a shallow copy of a string-keyed dictionary whose values stay
 * shared, and ToResponse wraps it as a Nancy JSON response.
 */
using Nancy;
using System.Collections.Generic;
using System.Linq;

namespace POSSvr
{
	public static class DictionaryExtensions
	{
		public static Dictionary<string, object> Clone(this Dictionary<string, object> dict)
		{
			return dict.ToDictionary(entry => entry.Key,
					   entry => entry.Value);
		}

		public static Response ToResponse(this Dictionary<string, object> dict)
		{
			return new Nancy.Responses.JsonResponse<Dictionary<string, object>>(dict, new Nancy.Responses.DefaultJsonSerializer());
		}
	}
}
