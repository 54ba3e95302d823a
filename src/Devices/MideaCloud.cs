/*
 * The cloud account session: signIn posts the account as JSON and keeps the access token;
 * token asks for the token/key pair of a udpid. Replies are JSON {"code":0,"msg":..,"data":..};
 * a non-zero code is a refusal, no reply at all is unreachable.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	public class MideaCloud : IDisposable
	{
		public static readonly string DefaultEndpoint = SOLNOTECVariables.cloudAddress;
		// No shared account ships: without an account, version 3 units need a cached key.
		public static readonly string[][] publicAccounts = new string[0][];

		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public string lastError = string.Empty;

		private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
		private readonly string baseUrl;
		private string accessToken;

		// A bare host name is reached over HTTPS.
		public MideaCloud(string address)
		{
			string a = string.IsNullOrWhiteSpace(address) ? DefaultEndpoint : address.Trim();
			baseUrl = (a.Contains("://") ? a : "https://" + a).TrimEnd('/');
		}

		// JSON reply, or null when the service can't be reached or answers with no JSON.
		private JObject post(string path, object body)
		{
			try
			{
				HttpRequestMessage m = new HttpRequestMessage(HttpMethod.Post, baseUrl + path);
				m.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
				if (accessToken != null)
					m.Headers.Add("accessToken", accessToken);
				using (HttpResponseMessage r = http.Send(m))
				{
					string text = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
					onConsole?.Invoke($"MideaCloud {path}: {(int)r.StatusCode}");
					return (JObject.Parse(text));
				}
			}
			catch (Exception x)
			{
				lastError = x.Message;
				onException?.Invoke("MideaCloud " + path, x);
				return (null);
			}
		}

		private bool accepted(JObject r)
		{
			if ((int?)r["code"] == 0)
				return (true);
			lastError = (string)r["msg"] ?? "refused";
			return (false);
		}

		public bool? signIn(string account, string password)
		{
			JObject r = post("/v1/user/login", new { account = account, password = password });
			if (r == null)
				return (null);
			if (!accepted(r))
				return (false);
			accessToken = (string)r["data"]?["accessToken"];
			return (accessToken != null);
		}

		// token and key come back as hex.
		public bool token(string udpid, long id, out string token, out string key)
		{
			token = null;
			key = null;
			JObject r = post("/v1/iot/secure/getToken", new { udpid = udpid, deviceId = id.ToString() });
			if (r == null || !accepted(r))
				return (false);
			JToken t = (r["data"]?["tokenlist"] as JArray)?.FirstOrDefault(e => (string)e["udpId"] == udpid);
			if (t == null)
			{
				lastError = "no token for " + udpid;
				return (false);
			}
			token = (string)t["token"];
			key = (string)t["key"];
			return (token != null && key != null);
		}

		public void Dispose()
		{
			http.Dispose();
		}
	}
}
