/*
 * Thin Json.NET wrappers that turn JSON text into Hashtables, lists and queues, and turn objects
 * back into indented JSON. Parse errors are not caught here, so Json.NET exceptions reach the
 * caller. ObjectToHashtable chains the serialize and deserialize helpers, and ListToCSV joins
 * strings by hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Agent.Common.Helpers;
namespace Agent.Common
{
	public static class JsonAPI
	{
		public static Hashtable JsonToHashtable(String jsonString)
		{
			// Nested objects and arrays inside the table stay as Json.NET tokens, and whole
			// numbers come back as Int64.
			return JsonConvert.DeserializeObject<Hashtable>(jsonString);
		}

		public static object JsonToObject(String jsonString, Type type)
		{
			return JsonConvert.DeserializeObject(jsonString, type);
		}

		public static ArrayList JsonToArrayList(String jsonString)
		{
			return JsonConvert.DeserializeObject<ArrayList>(jsonString);
		}

		public static List<Hashtable> JsonArrayToHashtableList(String jsonArray)
		{
			return JsonConvert.DeserializeObject<List<Hashtable>>(jsonArray);
		}

		public static List<Object> JsonArrayToObjectList(String jsonArray)
		{
			return JsonConvert.DeserializeObject<List<Object>>(jsonArray);
		}

		public static Queue<String> JsonArrayToStringQueue(String jsonArray)
		{
			return JsonConvert.DeserializeObject<Queue<String>>(jsonArray);
		}

		public static String ObjectToJsonString(Object obj)
		{
			return JsonConvert.SerializeObject(obj, Formatting.Indented);
		}

		public static String HashtableToJsonString(Hashtable obj)
		{
			return JsonConvert.SerializeObject(obj, Formatting.Indented);
		}

		public static List<string> JsonArrayToStringList(String jsonArray)
		{
			return JsonConvert.DeserializeObject<List<string>>(jsonArray);
		}

		/// <summary>
		/// The whole JSON text is uppercased before parsing, so every string value and every
		/// property name ends up in capitals, and a null argument throws before Json.NET is
		/// reached.
		/// </summary>
		public static CaselessList JsonArrayToCaselessList(String jsonArray)
		{
			return JsonConvert.DeserializeObject<CaselessList>(jsonArray.ToUpper());
		}

		/// <summary>
		/// Round-trips through JSON text, so only what Json.NET serializes survives. Nested values
		/// come back as tokens, just as in JsonToHashtable.
		/// </summary>
		public static Hashtable ObjectToHashtable(Object obj)
		{
			return JsonToHashtable(ObjectToJsonString(obj));
		}


		/// <summary>
		/// Every element must be a String, since the foreach casts each one. Items are joined with
		/// ", " and no separator follows the last one: ["a", "b", "c"] gives "a, b, c", and an
		/// empty collection gives an empty string.
		/// </summary>
		public static String ListToCSV(ICollection objectList)
		{
			String csvString = "";
			int count = 0;
			foreach(String obj in objectList)
			{
				csvString += obj;
				if(count != objectList.Count - 1)
				{
					csvString += ", ";
				}
				count++;
			}

			return csvString;
		}
	}
}
