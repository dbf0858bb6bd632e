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
			Hashtable result = JsonConvert.DeserializeObject<Hashtable>(jsonString);
			return result;
		}

		public static object JsonToObject(String jsonString, Type type)
		{
			object result = JsonConvert.DeserializeObject(jsonString, type);
			return result;
		}

		public static ArrayList JsonToArrayList(String jsonString)
		{
			ArrayList result = JsonConvert.DeserializeObject<ArrayList>(jsonString);
			
			return result;
		}

		public static List<Hashtable> JsonArrayToHashtableList(String jsonArray)
		{
			List<Hashtable> result = JsonConvert.DeserializeObject<List<Hashtable>>(jsonArray);

			return result;
		}

		public static List<Object> JsonArrayToObjectList(String jsonArray)
		{
			List<Object> result = JsonConvert.DeserializeObject<List<Object>>(jsonArray);
			
			return result;
		}

		public static Queue<String> JsonArrayToStringQueue(String jsonArray)
		{
			Queue<String> result = JsonConvert.DeserializeObject<Queue<String>>(jsonArray);
			
			return result;
		}

		public static String ObjectToJsonString(Object obj)
		{
			string result = JsonConvert.SerializeObject(obj, Formatting.Indented);
			
			return result;
		}

		public static String HashtableToJsonString(Hashtable obj)
		{
			string result = JsonConvert.SerializeObject(obj, Formatting.Indented);

			return result;
		}

		public static List<string> JsonArrayToStringList(String jsonArray)
		{
			List<string> result = new List<string>();
			result = JsonConvert.DeserializeObject<List<string>>(jsonArray);
			return result;
		}

		public static CaselessList JsonArrayToCaselessList(String jsonArray)
		{
			CaselessList result = new CaselessList();
			result = JsonConvert.DeserializeObject<CaselessList>(jsonArray.ToUpper());
			return result;
		}

		public static Hashtable ObjectToHashtable(Object obj)
		{
			Hashtable result = new Hashtable();
			result = JsonToHashtable(ObjectToJsonString(obj));
			
			return result;
		}


		public static String ListToCSV(ICollection objectList)
		{
			String str = "";
			int count = 0;
			foreach(String obj in objectList)
			{
				str += obj;
				if(count != objectList.Count - 1)
				{
					str += ", ";
				}
				count++;
			}

			return str;
		}
	}
}
