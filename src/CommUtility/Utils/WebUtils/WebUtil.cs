/*
 * Posts a string as a UTF-8 form-urlencoded body to a URL and returns the response body as text;
 * the caller must encode the fields.
 */
using System.Text;
using System.Net;
using System.IO;

namespace CommUtility.Utils.WebUtils
{
    public class WebUtil
    {
        public static string PostData(string url, string data)
        {

            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            byte[] bytes = Encoding.UTF8.GetBytes(data);
            Stream reqStream = request.GetRequestStream();
            reqStream.Write(bytes, 0, bytes.Length);
            reqStream.Close();

            string content = null;

            // GetResponse throws WebException for error statuses, so no content is returned for
            // them.
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                StreamReader reader = new StreamReader(response.GetResponseStream());
                content = reader.ReadToEnd();
                reader.Close();
            }
            
            return content;
        }
    }
}
