using Agent.Log;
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
            Hashtable o = JsonConvert.DeserializeObject<Hashtable>(jsonString);
            return o;
        }

        public static object JsonToObject(String jsonString, Type type)
        {
            object o = JsonConvert.DeserializeObject(jsonString, type);
            return o;
        }

        public static ArrayList JsonToArrayList(String jsonString)
        {
            ArrayList o = JsonConvert.DeserializeObject<ArrayList>(jsonString);
            return o;
        }

        public static List<Hashtable> JsonArrayToHashtableList(String jsonArray)
        {
            List<Hashtable> o = JsonConvert.DeserializeObject<List<Hashtable>>(jsonArray);
            return o;
        }

        public static List<Object> JsonArrayToObjectList(String jsonArray)
        {
            List<Object> o = JsonConvert.DeserializeObject<List<Object>>(jsonArray);
            return o;
        }

        public static Queue<String> JsonArrayToStringQueue(String jsonArray)
        {
            Queue<String> o = JsonConvert.DeserializeObject<Queue<String>>(jsonArray);
            return o;
        }

        public static String ObjectToJsonString(Object obj)
        {
            String o = JsonConvert.SerializeObject(obj, Formatting.Indented);
            return o;
        }

        public static String HashtableToJsonString(Hashtable obj)
        {
            String o = JsonConvert.SerializeObject(obj, Formatting.Indented);
            return o;
        }

        public static List<String> JsonArrayToStringList(String jsonArray)
        {
            List<String> o = new List<String>();
            o = JsonConvert.DeserializeObject<List<String>>(jsonArray);
            return o;
        }

        public static CaselessList JsonArrayToCaselessList(String jsonArray)
        {
            CaselessList o = new CaselessList();
            o = JsonConvert.DeserializeObject<CaselessList>(jsonArray.ToUpper());
            return o;
        }

        public static Hashtable ObjectToHashtable(Object obj)
        {
            Hashtable o = new Hashtable();
            o = JsonToHashtable(ObjectToJsonString(obj));
            return o;
        }

        public static string ListToCSV(ICollection objectList)
        {
            string csvString = "";
            int count = 0;
            foreach (String obj in objectList)
            {
                csvString += obj;
                if (count != objectList.Count - 1)
                {
                    csvString += ", ";
                }
                count++;
            }
            return csvString;
        }
    }
}
