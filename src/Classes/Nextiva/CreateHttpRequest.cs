/*
 * Builds authenticated HttpWebRequests against a server chosen at run time. SetUrl must run first:
 * it turns the base address template into _baseUrl. Each With method then prefixes its relative
 * url with that value and sets XML content and accept types, the HTTP verb and a Basic
 * Authorization header. The POST variant also sends a zero content length.
 */
using System;
using System.Configuration;
using System.Net;
using System.Text;

namespace CloudPhoneSystems.Classes.Nextiva
{
    internal class CreateHttpRequest
    {
        private const string BASEURL = @"https://cp#.nextiva.com/";

        /// <summary>
        /// Static, so one SetUrl call sets the server for every request from every caller in the
        /// process; before any call it is null, and the relative url is used alone.
        /// </summary>
        private static string _baseUrl;

        public static void SetUrl(int serverNumber)
        {
            // The host program's config may name another server address, "#" as in BASEURL.
            var baseUrl = ConfigurationManager.AppSettings["NextivaServerUrl"] ?? BASEURL;
            // Server number 0 removes the "#" placeholder; any other number takes its place, so 4
            // puts "4" where "#" was.
            if (serverNumber ==0)
            {
                _baseUrl = baseUrl.Replace("#", "");
            }
            else
            {
                _baseUrl = baseUrl.Replace("#", serverNumber.ToString());
            }
        }
        public static HttpWebRequest WithPostMethod(string url, string login, string password)
        {
            var webRequest = CreateRequest(login, password, url, "POST");
            // An empty body said as such: Mono sends none otherwise, and servers may answer 411.
            webRequest.ContentLength = 0;
            return webRequest;
        }

        public static HttpWebRequest WithPutMethod(string url, string login, string password)
        {
            return CreateRequest(login, password, url, "PUT");
        }

        public static HttpWebRequest WithDeleteMethod(string url, string login, string password)
        {
            return CreateRequest(login, password, url, "DELETE");
        }

        public static HttpWebRequest WithGetMethod(string url,string login, string password)
        {
            return CreateRequest(login, password, url,"GET");
        }

        private static HttpWebRequest CreateRequest(string login, string password, string url, string method)
        {
            var webRequest = WebRequest.Create($"{_baseUrl}{url}") as HttpWebRequest;
            webRequest.ContentType = "application/xml;charset=UTF-8";
            webRequest.Accept = "application/xml";
            webRequest.Method = method;
            // Credentials are "login:password" in UTF-8, then Base64, and the header is added up
            // front so they go with every request rather than after a challenge.
            var authInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{login}:{password}"));
            webRequest.Headers.Add("Authorization", $"Basic {authInfo}");
            return webRequest;
        }
    }
}
