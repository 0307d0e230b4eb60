/*
 * Builds and parses app-relative URLs of the form /index.php?r=controller/action&key=value.
 * GetRequestUri writes the route and the escaped query parameters, and ToString returns the same
 * text. The Uri constructor reads a URL back through ParseUri. IsOrigin and EqualTo look only at
 * the route, never at the parameters.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DorvaRa.Core.ServerUtils
{
    public class ServerUri
    {
        private const string originAdress = "/index.php";
        private const string parameterRouteName = "r";
        private const string parameterRoute = "?r=";

        private string controller;
        private string action;
        private Dictionary<string, string> queryParams;

        public ServerUri(string controller, string action, Dictionary<string, string> queryParams)
        {
            this.controller = controller;
            this.action = action;
            this.queryParams = queryParams;
        }

        public ServerUri(string controller, string action) : this(controller, action, null)
        {
        }

        /// <summary>
        /// If the path is not /index.php or the query does not start with ?r=, ParseUri returns at
        /// once and every field stays null. The result is an origin URI with no parameters.
        /// </summary>
        public ServerUri(Uri location)
        {
            ParseUri(location);
        }

        public bool IsOrigin
        {
            get
            {
                return string.IsNullOrEmpty(controller) && string.IsNullOrEmpty(action);                    
            }
        }

        /// <summary>
        /// Example: controller "site", action "login" and parameters a="1 2", b="" give
        /// /index.php?r=site/login&amp;a=1%202&amp;b. Without a controller, both the route and the
        /// action are dropped and the text starts /index.php?a=1%202&amp;b.
        /// </summary>
        public string GetRequestUri()
        {
            bool hasAny = false;
            StringBuilder sb = new StringBuilder(originAdress);
            if (!string.IsNullOrEmpty(controller))
            {
                sb.Append(parameterRoute);
                sb.Append(controller);
                hasAny = true;
                if (!string.IsNullOrEmpty(action))
                {
                    sb.Append("/");
                    sb.Append(action);
                }
            }

            if (queryParams != null && queryParams.Count > 0)
            {
                // hasAny is reused: first it tells whether ?r= was written, then whether the next
                // parameter needs a leading &.
                sb.Append(hasAny ? "&" : "?");
                hasAny = false;
                foreach (var item in queryParams)
                {
                    if(hasAny) sb.Append("&");
                    sb.Append(Uri.EscapeDataString(item.Key));
                    if (!string.IsNullOrEmpty(item.Value))
                    {
                        sb.Append("=");
                        sb.Append(Uri.EscapeDataString(item.Value));
                    }
                    hasAny = true;
                }
            }

            return sb.ToString();
        }

        private void ParseUri(Uri uri)
        {
            if (!uri.AbsolutePath.Equals(originAdress) || String.IsNullOrEmpty(uri.Query) || !uri.Query.StartsWith(parameterRoute))
                return;

            controller = null;
            action = null;
            queryParams = new Dictionary<string, string>();

            var querys = uri.Query.Substring(1).Split('&');
            foreach (var query in querys)
            {
                var keyAndValueParts = query.Split('=');
                string key = keyAndValueParts[0];
                // A part with more than one = counts as having no value and is stored with null.
                bool hasValue = keyAndValueParts.Length == 2;

                if(key.Equals(parameterRouteName) && hasValue)
                {
                    // Only an r value with exactly one slash sets controller and action, which are
                    // taken without unescaping. In every case the r part is kept out of
                    // queryParams.
                    var controllerAndAction = keyAndValueParts[1].Split('/');
                    if(controllerAndAction.Length == 2)
                    {
                        controller = controllerAndAction[0];
                        action = controllerAndAction[1];
                    }

                    continue;
                }

                // If a key repeats, the value from its last occurrence is kept.
                queryParams[Uri.UnescapeDataString(key)] = (hasValue ? Uri.UnescapeDataString(keyAndValueParts[1]) : null);
            }
        }

        public override string ToString()
        {
            return GetRequestUri();
        }

        /// <summary>
        /// Compares both parts ignoring case. An origin URI never matches, even when both arguments
        /// are null.
        /// </summary>
        public bool EqualTo(string controller, string action)
        {
            // IsOrigin is false if either part is set, so the other part may still be null here.
            return !IsOrigin && string.Equals(this.controller, controller, StringComparison.OrdinalIgnoreCase)
                && string.Equals(this.action, action, StringComparison.OrdinalIgnoreCase);
        }
    }
}
