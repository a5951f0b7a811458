/*
 * Sends a license activation or check request to a web endpoint as a query string, reads the JSON
 * reply into LibReponse, and returns a success flag with a message. Reg builds the URL and adds a
 * four-character random instance id from getRandrom. It downloads the reply with WebClient and
 * judges the outcome one way for "check" requests and another way for every other request type.
 * Any exception while downloading or parsing returns false with the exception's message.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;

namespace LibHelper
{
    public class LibHelper
    {
        public static (bool, string) Reg(string licenseKye, string licenseEmail, string requestType, string productID, string requestURL, string productType)
        {
            string strWebURL = requestURL;
            string apiName = "api_key"; //api number or license key 
            string apiKey = "am-software-api"; //woocommerce-software-api or am-software-api
            UriBuilder uriBuilder = new UriBuilder(strWebURL);
            // For "software" products, the key travels as license_key and wc-api is software-api;
            // any other productType keeps api_key and am-software-api.
            if (productType == "software")
            {
                apiName = "license_key";
                apiKey = "software-api";
            }


            // A port of -1 makes UriBuilder leave the port out of the generated URL, so the
            // scheme's default port applies.
            uriBuilder.Port = -1;
            //  获取license key
            var licenseKey = licenseKye;
            //获取license product id  
            var licenseProductID = productID;
            //获取license Email
            var licenseEmailx = licenseEmail;
            //生成随机实例ID
            var instanceID = getRandrom(4);
            //获取 check   request类型
            var requestTypex = requestType;
            // 获取相应消息
            string licenseSig = "";

            // Parameters already in requestURL's query are kept; assigning by key below replaces
            // any that share a name.
            var nameValueCollection = HttpUtility.ParseQueryString(uriBuilder.Query);
            nameValueCollection["wc-api"] = apiKey;
            nameValueCollection["email"] = licenseEmailx;
            nameValueCollection[apiName] = licenseKey;
            nameValueCollection["request"] = requestTypex;
            nameValueCollection["product_id"] = licenseProductID;
            nameValueCollection["instance"] = instanceID;
            nameValueCollection["software_version"] = "2.0.0";//vision

            // The collection's ToString produces a URL-encoded query string, so values such as an
            // email with '@' are escaped.
            uriBuilder.Query = nameValueCollection.ToString();
            //验证请求
            string strURL = uriBuilder.ToString();
            Console.WriteLine("activation request:");
            // Only scheme, host and path are printed; the query carrying key and email is left
            // out.
            Console.WriteLine(uriBuilder.Uri.GetLeftPart(UriPartial.Path));
            try
            {
                //下载服务器反馈消息 
                System.Net.WebClient wc = new WebClient();
                string receptString = wc.DownloadString(strURL);
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LibReponse));
                MemoryStream ms = new MemoryStream(Encoding.ASCII.GetBytes(receptString));
                LibReponse reponse = (LibReponse)serializer.ReadObject(ms);
                Console.WriteLine("CheckSuccess: " + reponse.Success);
                Console.WriteLine("Activation: " + reponse.Activated);
                Console.WriteLine("ErrorCode:" + reponse.ErrorCode);
                Console.WriteLine("ErrorMessage:" + reponse.ErrorMessage);
                Console.WriteLine("Message:" + reponse.Message);
                Console.WriteLine("Sig:" + reponse.Sig);

                // For "check", success depends only on Success being exactly the string "true",
                // compared case-sensitively.
                if (requestType == "check")
                {
                    //检查
                    if (reponse.Success == "true")
                        return (true, reponse.ErrorMessage);
                    else
                        return (false, reponse.ErrorMessage);
                }
                else
                {
                    // Other request types fail only when both error and code are non-empty; error
                    // text with an empty code still returns true.
                    if (!string.IsNullOrEmpty(reponse.ErrorMessage) && !string.IsNullOrEmpty(reponse.ErrorCode))
                    {
                        // Registration failure.  Show the error... 
                        licenseSig = reponse.Sig;
                        return (false, reponse.ErrorMessage);
                    }

                    else
                    {
                        licenseSig = reponse.Sig;
                        return (true, reponse.ErrorMessage);
                    }

                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Builds num characters, each picked from the 62-symbol alphabet, so num = 4 gives 62^4 =
        /// 14,776,336 possible ids; num = 0 returns an empty string.
        /// </summary>
        protected static string getRandrom(int num)
        {
            string str = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            Random ran = new Random((int)System.DateTime.Now.Ticks);
            string licenseEmail = "";
            for (var i = 0; i < num; i++)
            {
                licenseEmail += str[ran.Next(str.Length)];
            }
            return licenseEmail;
        }
    }
    /// <summary>
    /// Maps the reply's JSON keys to properties; everything is read as a string except timestamp,
    /// so Success is compared as text rather than as a boolean.
    /// </summary>
    [DataContract]
    class LibReponse
    {
        [DataMember(Name = "activated")]
        public string Activated { get; set; }
        [DataMember(Name = "instance")]
        public string Instance { get; set; }
        [DataMember(Name = "message")]
        public string Message { get; set; }
        [DataMember(Name = "timestamp")]
        public int Timestamp { get; set; }
        [DataMember(Name = "sig")]
        public string Sig { get; set; }
        [DataMember(Name = "code")]
        public string ErrorCode { get; set; }
        [DataMember(Name = "error")]
        public string ErrorMessage { get; set; }

        [DataMember(Name = "success")]
        public string Success { get; set; }


    }
}
