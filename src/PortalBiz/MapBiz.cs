/*
 * Computes the great-circle distance in kilometres between two latitude/longitude points using the
 * haversine formula, and builds two map-service URLs from the app settings "Map_Key",
 * "Map_JSAPIUrl" and "Map_StaticAPIUrl".
 */
using System;
using System.Configuration;

namespace PortalBiz
{
    public class MapBiz
    {
        /// <summary>
        /// 地球半径（千米）
        /// </summary>
        private const double EARTH_RADIUS = 6378.137;

        /// <summary>
        /// 角度转弧度
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        private static double rad(double d)
        {
            // Converts degrees to radians; for example, 180 gives π.
            return d * Math.PI / 180.0;
        }
        /// <summary>
        /// 根据经纬度计算两点距离
        /// </summary>
        /// <param name="lat1">第一个点纬度</param>
        /// <param name="lng1">第一个点经度</param>
        /// <param name="lat2">第二个点纬度</param>
        /// <param name="lng2">第二个点经度</param>
        /// <returns></returns>
        public static double GetDistance(double lat1, double lng1, double lat2, double lng2)
        {
            double radLat1 = rad(lat1);
            double radLat2 = rad(lat2);
            double a = radLat1 - radLat2;
            double b = rad(lng1) - rad(lng2);
            // Haversine central angle in radians: a is the latitude difference and b is the
            // longitude difference. Two points on the equator one degree apart give about
            // 0.0174533 rad.
            double result = 2 * Math.Asin(Math.Sqrt(Math.Pow(Math.Sin(a / 2), 2) + Math.Cos(radLat1) * Math.Cos(radLat2) * Math.Pow(Math.Sin(b / 2), 2)));
            // Multiplies the angle by the radius to get kilometres; 0.0174533 × 6378.137 ≈
            // 111.3195 km.
            result = result * EARTH_RADIUS;
            // Rounds to four decimal places, about 0.1 m.
            result = Math.Round(result * 10000) / 10000;
            return result;
        }

        /// <summary>
        /// JSAPIUrl
        /// </summary>
        /// <returns></returns>
        public static string JSAPIUrl()
        {
            string JSAPIUrl = "";
            try
            {
                string key = ConfigurationManager.AppSettings["Map_Key"];
                // The key and a fixed library list are appended as extra query parameters, so the
                // configured URL is expected to already hold a query string.
                JSAPIUrl = ConfigurationManager.AppSettings["Map_JSAPIUrl"] + "&key=" + key + "&libraries=drawing,geometry,autocomplete,convertor";
            }
            catch (Exception ex)
            {

            }
            // Stays an empty string if reading the settings throws.
            return JSAPIUrl;
        }

        /// <summary>
        /// StaticAPIUrl
        /// </summary>
        /// <returns></returns>
        public static string StaticAPIUrl()
        {
            string StaticAPIUrl = "";
            try
            {
                string key = ConfigurationManager.AppSettings["Map_Key"];
                // Here the key is the first query parameter, added after a "/?".
                StaticAPIUrl = ConfigurationManager.AppSettings["Map_StaticAPIUrl"] + "/?key=" + key;
            }
            catch (Exception ex)
            {

            }
            return StaticAPIUrl;
        }
    }
}
