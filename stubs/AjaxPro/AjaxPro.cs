// Stand-in for the AjaxPro library, which no package registry serves here. RegisterTypeForAjax
// adds a script to the page that gives client code a proxy object named after the type; the
// proxy posts to AjaxHandler (mapped in web.config), which runs the type's [AjaxMethod] method
// and answers with its return value as JSON. Callbacks receive { value, error }.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;

namespace AjaxPro
{
    [AttributeUsage(AttributeTargets.Method)]
    public class AjaxMethodAttribute : Attribute
    {
    }

    public static class Utility
    {
        /// <summary>
        /// This stub registers only the type's proxy script, which carries the call helper itself.
        /// AjaxPro itself also registers its shared core scripts alongside the proxy.
        /// </summary>
        public static void RegisterTypeForAjax(Type type)
        {
            Page page = (Page) HttpContext.Current.Handler;
            string url = page.ResolveUrl("~/ajaxpro/" + type.FullName + "," + type.Assembly.GetName().Name + ".ashx");
            page.ClientScript.RegisterClientScriptInclude(typeof(Utility), type.FullName, url);
        }
    }

    public class AjaxHandler : IHttpHandler
    {
        private const string invokeScript = @"function ajaxProInvoke(url, method, names, args) {
	var data = {}, callback = null;
	for (var i = 0; i < args.length; i++) {
		if (typeof args[i] == 'function') callback = args[i]; else data[names[i]] = args[i];
	}
	var xhr = new XMLHttpRequest();
	xhr.open('POST', url, callback != null);
	xhr.setRequestHeader('X-AjaxPro-Method', method);
	var result = function () {
		return xhr.status == 200 ? { value: JSON.parse(xhr.responseText), error: null } : { value: null, error: xhr.statusText || 'failed' };
	};
	if (callback != null) xhr.onreadystatechange = function () { if (xhr.readyState == 4) callback(result()); };
	xhr.send(JSON.stringify(data));
	return callback != null ? null : result();
}
";

        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // The file name is the type's assembly-qualified name: "Namespace.Type,Assembly".
            Type type = Type.GetType(Path.GetFileNameWithoutExtension(context.Request.FilePath), true);
            if (context.Request.HttpMethod == "POST")
                Invoke(context, type);
            else
                WriteProxy(context, type);
        }

        private static void Invoke(HttpContext context, Type type)
        {
            MethodInfo method = type.GetMethod(context.Request.Headers["X-AjaxPro-Method"] ?? string.Empty);
            if (method == null || !method.IsDefined(typeof(AjaxMethodAttribute), true))
                throw new HttpException(404, "No AJAX method of that name.");
            JavaScriptSerializer json = new JavaScriptSerializer();
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            Dictionary<string, object> values = body.Length == 0 ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(body);
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                object value;
                if (values.TryGetValue(parameters[i].Name, out value))
                    args[i] = json.ConvertToType(value, parameters[i].ParameterType);
            }
            object target = method.IsStatic ? null : Activator.CreateInstance(type);
            context.Response.ContentType = "application/json";
            context.Response.Write(json.Serialize(method.Invoke(target, args)));
        }

        private static void WriteProxy(HttpContext context, Type type)
        {
            StringBuilder script = new StringBuilder(invokeScript);
            script.AppendFormat("(function () {{\n\tvar o = window, parts = '{0}'.split('.');\n", type.FullName);
            script.Append("\tfor (var i = 0; i < parts.length - 1; i++) o = o[parts[i]] = o[parts[i]] || {};\n");
            script.Append("\to[parts[parts.length - 1]] = {\n");
            foreach (MethodInfo method in type.GetMethods())
            {
                if (!method.IsDefined(typeof(AjaxMethodAttribute), true))
                    continue;
                List<string> names = new List<string>();
                foreach (ParameterInfo parameter in method.GetParameters())
                    names.Add("'" + parameter.Name + "'");
                script.AppendFormat("\t\t{0}: function () {{ return ajaxProInvoke('{1}', '{0}', [{2}], arguments); }},\n",
                    method.Name, context.Request.FilePath, string.Join(", ", names.ToArray()));
            }
            script.Append("\t};\n})();\n");
            context.Response.ContentType = "text/javascript";
            context.Response.Write(script.ToString());
        }
    }
}
