/*
 * Static helpers for the program's global state: converting time stamps and dates, comparing a
 * patient's insurance area code with the configured one, and merging two objects. The area checks
 * read Global.inf.areaCode and Global.pat, and convertAdmDr also writes Global.pat.ExpContent.
 */
using Newtonsoft.Json.Linq;
using DordaVik.Variables;
using System;
using System.Linq;

namespace DordaVik.Common
{
    public class Utils
    {

		/// <summary>
		/// 根据时间获取时间戳
		/// </summary>
		/// <param name="dateTime"></param>
		/// <returns></returns>
		public static long GetTimeStamp(DateTime dateTime)
		{
			// The base is eight hours after midnight at the 1970 start, and the subtraction
			// ignores DateTime.Kind: a value 90.6 seconds after that base gives 91.
			DateTime dateString = new DateTime(1970, 1, 1, 8, 0, 0);

			// Seconds, not milliseconds. Convert.ToInt64 rounds to the nearest second as before,
			// and dates before 1901 or past 2038-01-19 fit as well.
			long timeStamp = Convert.ToInt64(dateTime.Subtract(dateString).TotalSeconds);
			
			return timeStamp;
		}

		/// <summary>
		/// 根据时间戳获取时间
		/// </summary>
		/// <param name="timestamp"></param>
		/// <returns></returns>
		public static DateTime GetDateTime(long timestamp)
		{
			// The value is read as milliseconds: 86,400,000 gives one day after the 1970 start,
			// and then eight hours are added.
			DateTime dtStart = TimeZoneInfo.ConvertTime(new DateTime(1970, 1, 1), TimeZoneInfo.Local);
			var time = dtStart.AddMilliseconds(timestamp).AddHours(8); //先转成本地时区
			
			return time;
		}

		/// <summary>
		/// JSON对象转换时间戳为时间
		/// </summary>
		/// <param name="joObject"></param>
		/// <param name="key"></param>
		public static void convertTimestamp(JObject joObject,string key)
		{
			
			if (joObject.ContainsKey(key))
			{
				Global.writeLog(string.Format("当前对象[{0}]的类型为:{1}", key, joObject.GetValue(key).Type.GetType()));
			}
			
			// Only non-string values are converted, so a field already turned into a date string
			// is left alone on a second call. A non-integer token such as 1.5 or null makes
			// long.Parse throw.
			if (joObject.ContainsKey(key) && joObject.GetValue(key).Type != JTokenType.String)
			{
			
				var timestamp = long.Parse(joObject.GetValue(key).ToString());

				var dt = GetDateTime(timestamp);

				string dtString = dt.ToString("yyyy-MM-dd");

				joObject[key] = dtString;

				Global.writeLog(string.Format("转换后的日期为:{0}",dtString));

				return;
			}
			
		}

        //判断是否属于外省医保
		public static bool isOtherProvince(string areaCode)
        {

			// Codes of two characters or fewer count as local. For example, "110101" against a
			// configured "500101" compares "11" with "50" and returns true.
			if (!string.IsNullOrEmpty(areaCode) && areaCode.Length > 2 && areaCode.Substring(0,2) != Global.inf.areaCode.Substring(0,2))
			{
				return true;
			}

			return false;
        }
		//判断是否属于外省医保
		public static bool isOtherProvince()
		{

			
			return isOtherProvince(Global.pat.insuplc_admdvs) ;
		}
		//判断是否属于外市医保
		public static bool isOtherCity()
		{


			return isOtherCity(Global.pat.insuplc_admdvs);
		}

		//判断是否属于外市医保
		public static bool isOtherCity(string areaCode)
		{

			// Returns true only when the first four characters differ and the first two match:
			// "500200" against "500100" returns true.
			if (!string.IsNullOrEmpty(areaCode) && areaCode.Length > 4 && areaCode.Substring(0, 4) != Global.inf.areaCode.Substring(0, 4)
				&& areaCode.Substring(0, 2) == Global.inf.areaCode.Substring(0, 2)
				)
			{
				return true;
			}

			return false;
		}
		public static T merge<T>(T entity, T addtional, bool forceCover )
		{
			if (entity == null) return addtional;
			if (addtional == null) return entity;


			Type theType = typeof(T);
			// T needs a public parameterless constructor, and every public property needs a
			// setter, or the reflection calls throw.
			var _t = Activator.CreateInstance(theType);
			var mps = theType.GetProperties();
			mps.ToList().ForEach(p =>
			{
				var eValue = p.GetValue(entity);
				var aValue = p.GetValue(addtional);
				if (forceCover)
				{
					eValue = aValue;
				}
				else
				{
					// Value-type properties are never null, so without forceCover they keep
					// entity's value even when it is 0. forceCover copies all of addtional's
					// values, nulls included.
					eValue = eValue == null ? aValue : eValue;
				}
				p.SetValue(_t, eValue);
			});
			return (T)_t;
		}
		public static T merge<T>(T entity, T addtional)
		{
			return merge<T>(entity, addtional, false);
		}
		private static JObject merge(JObject to, JObject from)
		{
			to.Merge(from);
			return to;
		}
		public static T mergeObject<T>(T to, T from)
		{
			var jobject_to = JObject.FromObject(to);
			var jobject_from = JObject.FromObject(from);
			// JObject.Merge with default settings lets from overwrite matching properties, skips
			// from's null values and concatenates arrays.
			var jobject = merge(jobject_to, jobject_from);
			return jobject.ToObject<T>();
		}
		public static JObject Wrapper(JObject jsonInParam)
        {
			return jsonInParam;
        }

		public static JObject removeWrapper(JObject jsonInParam)
		{
            return jsonInParam;
		}


		public static bool isOtherCityPatient()
		{
	


			var areaCode = Global.pat.insuplc_admdvs;
			
			// This compares against the fixed prefix "50", not the configured area code.
			if (!string.IsNullOrEmpty(areaCode) && areaCode.Length>2 && areaCode.Substring(0,2) != "50" )
			{
				return true;
			}

			return false;
		}

        public static string convertAdmDr(string admNo)
        {
            if (isOtherCityPatient())
            {
                // For example, "A123" at 14:05 becomes "A123-1405", and the same value is stored
                // as JSON in Global.pat.ExpContent.
                string admDr = admNo + "-" + DateTime.Now.ToString("HHmm");
                JObject jo = new JObject();
                jo.Add("admDr", admDr);
                Global.pat.ExpContent =  jo.ToString();
                return admDr;
            }
                return admNo;
        }
    }
}
