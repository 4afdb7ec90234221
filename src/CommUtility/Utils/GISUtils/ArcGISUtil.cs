using CommUtility.Utils.WebUtils;
using Newtonsoft.Json.Linq;
using System;
using System.Net;

namespace CommUtility.Utils.GISUtils
{
    /// <summary>
    /// Sends ArcGIS REST query and addFeatures calls as form posts through WebUtil.PostData.
    /// </summary>
    public class ArcGISUtil
    {
        /// <summary>
        /// 根据某一属性的图层，进行查询
        /// </summary>
        /// <param name="mapServer">目录服务</param>
        /// <param name="layerId">图层ID</param>
        /// <param name="whereStr">查询条件字符串</param>
        /// <returns>返回查询结果JSON：JObject</returns>
        public JObject QueryFeatures(string mapServer, string layerId, string whereStr)
        {
            string url = mapServer + "/" + layerId + "/query";
            // whereStr is form-encoded. The request asks for all fields with geometry, returned as pjson.
            string sendStr = "where=" + WebUtility.UrlEncode(whereStr) + "&text=&objectIds=&time=&geometry=&geometryType=esriGeometryEnvelope&inSR=&spatialRel=esriSpatialRelIntersects&relationParam=&outFields=*&returnGeometry=true&maxAllowableOffset=&geometryPrecision=&outSR=&returnIdsOnly=false&returnCountOnly=false&orderByFields=&groupByFieldsForStatistics=&outStatistics=&returnZ=false&returnM=false&gdbVersion=&returnDistinctValues=false&returnTrueCurves=false&resultOffset=&resultRecordCount=&f=pjson";
            string result = WebUtil.PostData(url, sendStr);
            JObject json = JObject.Parse(result);
            return json;
        }

        /// <summary>
        /// 保存FeatureServer服务上某一图层的Feature
        /// </summary>
        /// <param name="featureServer">FeatureServer服务地址</param>
        /// <param name="layerId">图层ID</param>
        /// <param name="fs">Feature对象数组</param>
        /// <returns>保存成功的对象数量</returns>
        public int AddFeature(string featureServer, string layerId, JArray fs)
        {
            string addFeatureURL = featureServer + "/" + layerId + "/addFeatures";

            string addFstr = "f=pjson";
            // The JSON features are form-encoded. With rollbackOnFailure set to true, the server
            // saves either all of them or none.
            addFstr += "&features=" + WebUtility.UrlEncode(fs.ToString());
            addFstr += "&rollbackOnFailure=true";
            string resultAddFs = WebUtil.PostData(addFeatureURL, addFstr);

            JObject addFeaturesResult = JObject.Parse(resultAddFs);
            // An error reply has no addResults, and nothing was saved.
            JArray addResults = addFeaturesResult["addResults"] as JArray;
            if (addResults == null)
            {
                return 0;
            }
            int addCount = 0;
            foreach (JToken item in addResults)
            {
                // Counts only the results whose success flag reads true.
                if (item["success"].ToString().Trim().ToLower() == "true")
                {
                    addCount++;
                }
            }
            return addCount;
        }
    }
}
