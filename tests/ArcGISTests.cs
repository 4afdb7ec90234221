/*
 * Checks WebUtil and ArcGISUtil against an ArcGIS REST endpoint: a raw post and its reply text,
 * features added through a FeatureServer and found through the MapServer of the same service, and
 * the count AddFeature gives when a post fails or carries special characters. Each test uses a
 * service of its own, so features kept from one test never show up in another's queries.
 */
using System;
using System.Net;
using CommUtility.Utils.GISUtils;
using CommUtility.Utils.WebUtils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs against the ArcGIS Server stand-in of stubs/ (or the services that ARCGIS_URL names).
    /// </summary>
    public class ArcGISTests
    {
        private static readonly string Services = Environment.GetEnvironmentVariable("ARCGIS_URL")
            ?? "http://127.0.0.1:18080/arcgis/rest/services";

        private static JObject Feature(string name, int area)
        {
            // The name goes into the JSON as it is, so it must hold no quote or backslash.
            return JObject.Parse("{\"attributes\":{\"name\":\"" + name + "\",\"area\":" + area + "},\"geometry\":{\"x\":1.5,\"y\":2}}");
        }

        [Fact]
        public void PostDataReturnsTheReplyText()
        {
            string text = WebUtil.PostData(Services + "/post16/FeatureServer/0/addFeatures", "f=pjson&features=[]");
            Assert.Equal("{\"addResults\":[]}", text);
            // A non-success status throws rather than giving null.
            Assert.Throws<WebException>(() => WebUtil.PostData(Services + "/post16/nothing", "f=pjson"));
        }

        [Fact]
        public void QueryFindsTheAddedFeatures()
        {
            ArcGISUtil gis = new ArcGISUtil();
            // Both features have attributes, so both are saved and the count is 2.
            Assert.Equal(2, gis.AddFeature(Services + "/parks17/FeatureServer", "0", new JArray(Feature("oak park", 12), Feature("elm", 30))));
            // The query goes to the MapServer, while the features were added through the
            // FeatureServer; both reach the same stored layer 0 of parks17.
            JObject found = gis.QueryFeatures(Services + "/parks17/MapServer", "0", "name = 'oak park'");
            JArray features = (JArray)found["features"];
            Assert.Single(features);
            Assert.Equal(12, (int)features[0]["attributes"]["area"]);
            Assert.Equal(1.5, (double)features[0]["geometry"]["x"]);
            Assert.Equal("elm", (string)gis.QueryFeatures(Services + "/parks17/MapServer", "0", "area = 30")["features"][0]["attributes"]["name"]);
            // A where clause the server cannot run comes back as an error object in the reply, not
            // as an exception.
            Assert.NotNull(gis.QueryFeatures(Services + "/parks17/MapServer", "0", "area > 3")["error"]);
        }

        [Fact]
        public void AddFeatureCountsOnlySavedFeatures()
        {
            ArcGISUtil gis = new ArcGISUtil();
            JArray features = new JArray(Feature("kept", 1), JObject.Parse("{\"geometry\":{\"x\":0,\"y\":0}}"));
            // With rollbackOnFailure one bad feature keeps nothing of the post.
            Assert.Equal(0, gis.AddFeature(Services + "/parks18/FeatureServer", "0", features));
            // Querying 1=1 shows the layer stayed empty, not merely that the reported count was 0.
            Assert.Empty((JArray)gis.QueryFeatures(Services + "/parks18/MapServer", "0", "1=1")["features"]);
            // '&', '+' and '%' reach the server as they are, in the features and in the where clause.
            Assert.Equal(1, gis.AddFeature(Services + "/parks18/FeatureServer", "0", new JArray(Feature("a&b + 5%", 1))));
            Assert.Single((JArray)gis.QueryFeatures(Services + "/parks18/MapServer", "0", "name = 'a&b + 5%'")["features"]);
        }
    }
}
