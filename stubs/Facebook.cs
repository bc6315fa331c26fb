/*
 * Stand-in for the Facebook SDK together with the Graph service it talks to, neither of which can
 * be had here. FacebookApp answers the Graph paths that FractalZoom calls from a small graph that
 * is read at first use from FacebookGraph.json in the program's folder and held in memory for the
 * run: users with their friends and albums, albums with their photos, photos with their likes.
 * Answers are Dictionary<string, object> and List<object> of strings and numbers, as the program's
 * dynamic code reads them. Sign-in is a plain stand-in: the login address is the redirect address,
 * with an access token for the data file's first user in its fragment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace Facebook
{
    public delegate void FacebookAsyncCallback(FacebookAsyncResult result);

    public class FacebookAsyncResult
    {
        internal FacebookAsyncResult(object result)
        {
            Result = result;
        }

        public dynamic Result { get; private set; }
    }

    /// <summary>
    /// Names the signed-in user.
    /// </summary>
    public class FacebookSession
    {
        public string AccessToken { get; internal set; }
        public string UserId { get; internal set; }
    }

    public class FacebookMediaObject
    {
        private byte[] value;

        public string FileName { get; set; }
        public string ContentType { get; set; }

        public void SetValue(byte[] value)
        {
            this.value = value;
        }

        internal byte[] GetValue()
        {
            return value;
        }
    }

    public class FacebookAuthenticationResult
    {
        private string accessToken;
        private string error;

        /// <summary>
        /// True for an address whose fragment or query carries an access_token or an error.
        /// </summary>
        public static bool TryParse(Uri uri, out FacebookAuthenticationResult result)
        {
            var fields = (uri.Query.TrimStart('?') + "&" + uri.Fragment.TrimStart('#'))
                .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
            result = null;
            if (!fields.ContainsKey("access_token") && !fields.ContainsKey("error"))
                return false;
            result = new FacebookAuthenticationResult();
            fields.TryGetValue("access_token", out result.accessToken);
            fields.TryGetValue("error", out result.error);
            return true;
        }

        public bool IsSuccess
        {
            get { return error == null && !string.IsNullOrEmpty(accessToken); }
        }

        public FacebookSession ToSession()
        {
            return new FacebookSession { AccessToken = accessToken, UserId = Graph.UserOf(accessToken) };
        }
    }

    public class FacebookApp
    {
        public FacebookSession Session { get; set; }

        public Uri GetLoginUrl(IDictionary<string, object> parameters)
        {
            return new Uri(parameters["redirect_uri"] + "#access_token=" + Graph.IssueToken() + "&expires_in=0");
        }

        public object Get(string path)
        {
            return Get(path, null);
        }

        public object Get(string path, IDictionary<string, object> args)
        {
            return Graph.Get(SignedInUser(), path, args);
        }

        public object Post(string path, IDictionary<string, object> args)
        {
            return Graph.Post(SignedInUser(), path, args);
        }

        public void GetAsync(string path, FacebookAsyncCallback callback)
        {
            ThreadPool.QueueUserWorkItem(state => callback(new FacebookAsyncResult(Get(path))));
        }

        public void PostAsync(string path, IDictionary<string, object> args, FacebookAsyncCallback callback)
        {
            ThreadPool.QueueUserWorkItem(state => callback(new FacebookAsyncResult(Post(path, args))));
        }

        private string SignedInUser()
        {
            if (Session == null || Session.UserId == null)
                throw new InvalidOperationException("Not signed in to Facebook.");
            return Session.UserId;
        }
    }

    /// <summary>
    /// The Graph service: nodes by id, each a set of fields, with its edges (friends, albums, photos,
    /// likes) as lists of ids.
    /// </summary>
    internal static class Graph
    {
        private const string DataFile = "FacebookGraph.json";

        private static readonly object sync = new object();
        private static readonly Dictionary<string, string> usersByToken = new Dictionary<string, string>();
        private static readonly Dictionary<string, Dictionary<string, object>> nodes = Load();
        private static string firstUserId;

        private static Dictionary<string, Dictionary<string, object>> Load()
        {
            var loaded = new Dictionary<string, Dictionary<string, object>>();
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DataFile);
            var json = (IEnumerable)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file));
            foreach (Dictionary<string, object> node in json)
            {
                foreach (var field in node.Keys.ToList())
                {
                    if (!(node[field] is string))
                        node[field] = ((IEnumerable)node[field]).Cast<string>().ToList();
                }
                var id = (string)node["id"];
                firstUserId = firstUserId ?? id;
                loaded[id] = node;
            }
            return loaded;
        }

        internal static string IssueToken()
        {
            lock (sync)
            {
                var token = NewId();
                usersByToken[token] = firstUserId;
                return token;
            }
        }

        internal static string UserOf(string token)
        {
            lock (sync)
            {
                string user;
                usersByToken.TryGetValue(token, out user);
                return user;
            }
        }

        /// <summary>
        /// Answers "{id}" with the node's fields, and "{id}/{edge}" with {"data": [...]} of the
        /// nodes on that edge, at most args["limit"] of them. "me" is the signed-in user.
        /// </summary>
        internal static object Get(string me, string path, IDictionary<string, object> args)
        {
            lock (sync)
            {
                var parts = path.Split('/');
                var node = nodes[parts[0] == "me" ? me : parts[0]];
                if (parts.Length == 1)
                    return Answer(node);

                var data = Edge(node, parts[1]).Select(id => (object)Answer(nodes[id]));
                if (args != null && args.ContainsKey("limit"))
                    data = data.Take(Convert.ToInt32(args["limit"]));
                return new Dictionary<string, object> { { "data", data.ToList() } };
            }
        }

        /// <summary>
        /// "{userId}/albums" makes an album from args["name"]; "{albumId}/photos" stores the photo
        /// in args["source"] with args["message"] as its caption; "{photoId}/likes" records the
        /// signed-in user's like, once.
        /// </summary>
        internal static object Post(string me, string path, IDictionary<string, object> args)
        {
            lock (sync)
            {
                var parts = path.Split('/');
                var owner = nodes[parts[0] == "me" ? me : parts[0]];
                var edge = Edge(owner, parts[1]);
                var id = NewId();
                if (parts[1] == "likes")
                {
                    if (!edge.Contains(me))
                        edge.Add(me);
                }
                else
                {
                    var node = new Dictionary<string, object> { { "id", id } };
                    if (parts[1] == "albums")
                    {
                        node["name"] = args["name"];
                        node["photos"] = new List<string>();
                    }
                    else if (parts[1] == "photos")
                    {
                        node["name"] = args["message"];
                        node["created_time"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss+0000");
                        node["source"] = ((FacebookMediaObject)args["source"]).GetValue();
                        node["likes"] = new List<string>();
                    }
                    else
                        throw new NotSupportedException("The Graph stand-in cannot post to " + path);
                    nodes[id] = node;
                    edge.Add(id);
                }
                return new Dictionary<string, object> { { "id", id } };
            }
        }

        /// <summary>
        /// A node's strings, without its edges and photo bytes; an album also tells how many photos
        /// it holds.
        /// </summary>
        private static Dictionary<string, object> Answer(Dictionary<string, object> node)
        {
            var answer = node.Where(field => field.Value is string)
                             .ToDictionary(field => field.Key, field => field.Value);
            if (node.ContainsKey("photos"))
                answer["count"] = Edge(node, "photos").Count;
            return answer;
        }

        private static List<string> Edge(Dictionary<string, object> node, string name)
        {
            object ids;
            if (!node.TryGetValue(name, out ids))
                node[name] = ids = new List<string>();
            return (List<string>)ids;
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
