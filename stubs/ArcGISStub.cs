// A stand-in for ArcGIS Server's REST API, for the tests of ArcGISUtil and WebUtil. It is no
// ArcGIS Server: it takes form posts to .../<service>/FeatureServer/<layer>/addFeatures and
// .../<service>/MapServer/<layer>/query and keeps the features in memory, the MapServer and the
// FeatureServer of one service sharing them.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace Stubs
{
    public class ArcGISStub
    {
        private readonly Dictionary<string, List<JsonObject>> layers = new Dictionary<string, List<JsonObject>>();
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// One counter serves every layer of every service, so object IDs keep rising across
        /// layers, whereas ArcGIS Server numbers each layer's features on its own.
        /// </summary>
        private int nextObjectId;

        public ArcGISStub(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    new Thread(() => Serve(context)).Start();
                }
            }).Start();
        }

        private void Serve(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            NameValueCollection form = HttpUtility.ParseQueryString(body);
            Match path = Regex.Match(context.Request.Url.AbsolutePath, "^(.*)/(FeatureServer|MapServer)/(\\d+)/(addFeatures|query)$");
            string reply = null;
            if (path.Success && path.Groups[2].Value == "FeatureServer" && path.Groups[4].Value == "addFeatures")
            {
                reply = AddFeatures(path.Groups[1].Value + "/" + path.Groups[3].Value, form);
            }
            else if (path.Success && path.Groups[2].Value == "MapServer" && path.Groups[4].Value == "query")
            {
                reply = Query(path.Groups[1].Value + "/" + path.Groups[3].Value, form["where"]);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply ?? "");
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string AddFeatures(string layer, NameValueCollection form)
        {
            JsonArray features;
            try
            {
                features = JsonNode.Parse(form["features"] ?? "") as JsonArray;
            }
            catch (Exception)
            {
                features = null;
            }
            if (features == null)
            {
                return ErrorReply("'features' is not a JSON array of features.");
            }
            // A missing rollbackOnFailure counts as false here, while ArcGIS Server takes it as
            // true.
            bool rollback = string.Equals(form["rollbackOnFailure"], "true", StringComparison.OrdinalIgnoreCase);
            JsonArray results = new JsonArray();
            List<JsonObject> added = new List<JsonObject>();
            bool failed = false;
            lock (layers)
            {
                foreach (JsonNode feature in features)
                {
                    JsonObject attributes = (feature as JsonObject)?["attributes"] as JsonObject;
                    if (attributes == null)
                    {
                        failed = true;
                        results.Add(new JsonObject { ["success"] = false, ["error"] = new JsonObject { ["code"] = 1000, ["description"] = "The feature has no attributes." } });
                        continue;
                    }
                    JsonObject stored = feature.DeepClone().AsObject();
                    stored["attributes"]["OBJECTID"] = ++nextObjectId;
                    added.Add(stored);
                    results.Add(new JsonObject { ["objectId"] = nextObjectId, ["success"] = true });
                }
                if (failed && rollback)
                {
                    added.Clear();
                    for (int i = 0; i < results.Count; i++)
                    {
                        results[i] = new JsonObject { ["success"] = false, ["error"] = new JsonObject { ["code"] = 1003, ["description"] = "Rolled back: a feature of this post failed." } };
                    }
                }
                if (!layers.ContainsKey(layer))
                {
                    layers[layer] = new List<JsonObject>();
                }
                layers[layer].AddRange(added);
            }
            return new JsonObject { ["addResults"] = results }.ToJsonString();
        }

        /// <summary>
        /// Takes a where of 1=1, FIELD = number or FIELD = 'text'.
        /// </summary>
        private string Query(string layer, string where)
        {
            Match match = Regex.Match(where ?? "", "^\\s*(?:1\\s*=\\s*1|(\\w+)\\s*=\\s*(?:(-?\\d+(?:\\.\\d+)?)|'([^']*)'))\\s*$");
            if (!match.Success)
            {
                return ErrorReply("Unable to perform query: invalid where clause.");
            }
            JsonArray found = new JsonArray();
            lock (layers)
            {
                foreach (JsonObject feature in layers.ContainsKey(layer) ? layers[layer] : new List<JsonObject>())
                {
                    JsonNode value = match.Groups[1].Success ? feature["attributes"][match.Groups[1].Value] : null;
                    bool matches = !match.Groups[1].Success
                        || (match.Groups[2].Success && value is JsonValue && value.GetValueKind() == JsonValueKind.Number
                            && double.Parse(value.ToJsonString(), CultureInfo.InvariantCulture) == double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture))
                        || (match.Groups[3].Success && value is JsonValue && value.GetValueKind() == JsonValueKind.String
                            && value.GetValue<string>() == match.Groups[3].Value);
                    if (matches)
                    {
                        found.Add(feature.DeepClone());
                    }
                }
            }
            // The reply holds only the features array, with all attributes and geometry, and f,
            // outFields and returnGeometry are ignored; ArcGIS Server honours those parameters and
            // also sends the layer's fields and geometry type.
            return new JsonObject { ["features"] = found }.ToJsonString();
        }

        private static string ErrorReply(string message)
        {
            return new JsonObject { ["error"] = new JsonObject { ["code"] = 400, ["message"] = message } }.ToJsonString();
        }
    }
}
