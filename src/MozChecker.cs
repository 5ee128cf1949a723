using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Expired_Domain_Finder
{
    /// <summary>
    /// Asks Moz's URL metrics API for the Domain Authority and Page Authority of URLs.
    /// </summary>
    public class MozChecker
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Sends all the URLs in one request. Each entry of the answer's results, in the order of
        /// the targets, gives the stats of the target it answers. Any failure sets error and
        /// leaves the list empty; it never throws.
        /// </summary>
        public MozStatsObjectBulk GetStatsForUrlsBatchRequest(List<string> urls)
        {
            MozStatsObjectBulk Result = new MozStatsObjectBulk();
            try
            {
                using (HttpRequestMessage Request = new HttpRequestMessage(HttpMethod.Post, Properties.Settings.Default.MozAPIURL))
                {
                    string Credentials = Properties.Settings.Default.MozAccessID + ":" + Properties.Settings.Default.MozSecretKey;
                    Request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Credentials)));
                    Request.Content = new StringContent(JsonConvert.SerializeObject(new { targets = urls }), Encoding.UTF8, "application/json");
                    using (HttpResponseMessage Response = Client.SendAsync(Request).Result)
                    {
                        Response.EnsureSuccessStatusCode();
                        JArray Results = (JArray)JObject.Parse(Response.Content.ReadAsStringAsync().Result)["results"];
                        List<MozStats> MozStatList = new List<MozStats>();
                        for (int i = 0; i < Results.Count; i++)
                        {
                            MozStatList.Add(new MozStats { URL = urls[i], DA = (double)Results[i]["domain_authority"], PA = (double)Results[i]["page_authority"] });
                        }
                        Result.MozStatList = MozStatList;
                    }
                }
            }
            catch (Exception)
            {
                Result.error = true;
            }
            return Result;
        }
    }
}
