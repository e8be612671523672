// Stand-in for the outside OAuth 1.0a client that clip.share calls, which no package registry serves.
// It signs requests with HMAC-SHA1 as RFC 5849 sets out, and holds only the members that src/ calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace OAuth {
  /// <summary>
  /// The form-encoded reply of a token request, read by name.
  /// </summary>
  public class OAuthResponse {

    private readonly Dictionary<String, String> values = new Dictionary<String, String>();

    public OAuthResponse(String body) {
      foreach (String pair in body.Split('&')) {
        String[] nameValue = pair.Split(new char[] { '=' }, 2);
        if (nameValue.Length == 2) {
          values[Uri.UnescapeDataString(nameValue[0])] = Uri.UnescapeDataString(nameValue[1]);
        }
      }
    }

    public String this[String name] {
      get { String value; return values.TryGetValue(name, out value) ? value : null; }
    }
  }

  /// <summary>
  /// Keeps the consumer, token and request parameters, and signs requests with them. Names other than
  /// the OAuth ones are request parameters: they are signed but not written into the header. Empty OAuth
  /// values are left out.
  /// </summary>
  public class Manager {

    private static readonly String[] OAUTH_NAMES = {
      "callback", "consumer_key", "nonce", "signature_method", "timestamp", "token", "verifier", "version" };

    private readonly Dictionary<String, String> parameters = new Dictionary<String, String>();

    public Manager() {
    }

    public Manager(String consumerKey, String consumerSecret, String token, String tokenSecret) {
      this["consumer_key"] = consumerKey;
      this["consumer_secret"] = consumerSecret;
      this["token"] = token;
      this["token_secret"] = tokenSecret;
    }

    public String this[String name] {
      get { String value; return parameters.TryGetValue(name, out value) ? value : null; }
      set { parameters[name] = value; }
    }

    public OAuthResponse AcquireRequestToken(String uri, String method) {
      return AcquireToken(uri, method);
    }

    /// <summary>
    /// The verifier arrives percent-encoded, so it is decoded here and encoded once when signed.
    /// </summary>
    public OAuthResponse AcquireAccessToken(String uri, String method, String verifier) {
      this["verifier"] = Uri.UnescapeDataString(verifier);
      return AcquireToken(uri, method);
    }

    public String GenerateAuthzHeader(String uri, String method) {
      this["nonce"] = Guid.NewGuid().ToString("N");
      this["timestamp"] = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
      this["signature_method"] = "HMAC-SHA1";
      this["version"] = "1.0";

      // Every parameter but the secrets is signed, the OAuth ones under their oauth_ names and only when
      // set. Request parameters travel in the body or query even when empty, so they are signed as they are.
      List<KeyValuePair<String, String>> signed = parameters
        .Where(p => p.Key != "consumer_secret" && p.Key != "token_secret")
        .Where(p => OAUTH_NAMES.Contains(p.Key) ? !String.IsNullOrEmpty(p.Value) : p.Value != null)
        .Select(p => new KeyValuePair<String, String>(UrlEncode(OAUTH_NAMES.Contains(p.Key) ? "oauth_" + p.Key : p.Key), UrlEncode(p.Value)))
        .OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
        .ToList();
      String normalized = String.Join("&", signed.Select(p => p.Key + "=" + p.Value));
      String baseString = method.ToUpperInvariant() + "&" + UrlEncode(new Uri(uri).GetLeftPart(UriPartial.Path)) + "&" + UrlEncode(normalized);

      HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(UrlEncode(this["consumer_secret"]) + "&" + UrlEncode(this["token_secret"])));
      String signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));

      IEnumerable<String> header = signed.Where(p => p.Key.StartsWith("oauth_")).Select(p => p.Key + "=\"" + p.Value + "\"");
      return "OAuth " + String.Join(", ", header) + ", oauth_signature=\"" + UrlEncode(signature) + "\"";
    }

    /// <summary>
    /// RFC 3986 percent-encoding of the UTF-8 bytes; only unreserved characters stay as they are.
    /// </summary>
    public static String UrlEncode(String value) {
      StringBuilder encoded = new StringBuilder();
      foreach (byte b in Encoding.UTF8.GetBytes(value ?? "")) {
        char c = (char)b;
        if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || "-._~".IndexOf(c) >= 0) {
          encoded.Append(c);
        } else {
          encoded.AppendFormat("%{0:X2}", b);
        }
      }
      return encoded.ToString();
    }

    /// <summary>
    /// Sends the signed request and keeps the token and secret of the reply for the next request.
    /// </summary>
    private OAuthResponse AcquireToken(String uri, String method) {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
      request.Method = method;
      request.Headers.Add("Authorization", GenerateAuthzHeader(uri, method));

      using (WebResponse response = request.GetResponse())
      using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
        OAuthResponse reply = new OAuthResponse(reader.ReadToEnd());
        this["token"] = reply["oauth_token"];
        this["token_secret"] = reply["oauth_token_secret"];
        return reply;
      }
    }
  }
}
