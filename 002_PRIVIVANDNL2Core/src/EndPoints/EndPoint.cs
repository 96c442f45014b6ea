/*
 * Locates, describes, configures and watches endpoint classes purely through reflection on the
 * attributes they carry. QueryLocationAttribute and QueryEndPointInfoAttribute name public static
 * methods that QueryEndPointLocation and QueryEndPointInfo invoke by name.
 * ConfigSectionNameAttribute points GetEndPointConfiguration at an app.config section, whose
 * parameters come back as a name/value dictionary. StateChangeEventAttribute names a static
 * non-public event that ListenForStateChanges hooks. After that, each arrival or removal the event
 * raises is rebroadcast through the single public static EndPointStateChanged event.
 */
using PRIVIVAN.DNL2.Core.Config;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    public static class EndPoint
    {
        /// <summary>
        /// Names the public static method that QueryEndPointLocation invokes to list endpoints.
        /// Exactly one such attribute must be found on the class.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class)]
        public class QueryLocationAttribute : Attribute
        {
            private string _methodName;

            public string MethodName { get { return _methodName; } }

            public QueryLocationAttribute(string methodName)
            {
                _methodName = methodName;
            }
        }

        /// <summary>
        /// Names the public static method that QueryEndPointInfo calls with a connection string and
        /// a parameter dictionary. Any result that is not an EndPointInfo comes back as null.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class)]
        public class QueryEndPointInfoAttribute : Attribute
        {
            private string _methodName;

            public string MethodName { get { return _methodName; } }

            public QueryEndPointInfoAttribute(string methodName)
            {
                _methodName = methodName;
            }
        }

        /// <summary>
        /// Names a static non-public event of the endpoint class that ListenForStateChanges
        /// subscribes to with an EndPointStateChangeDelegate handler.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class)]
        public class StateChangeEventAttribute : Attribute
        {
            private string _eventName;

            public string EventName { get { return _eventName; } }

            public StateChangeEventAttribute(string eventName)
            {
                _eventName = eventName;
            }
        }

        /// <summary>
        /// Gives the app.config section that GetEndPointConfiguration reads. The section must load
        /// as an EndPointConfigSection.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class)]
        public class ConfigSectionNameAttribute : Attribute
        {
            public string Name { get; set; }

            public ConfigSectionNameAttribute(string name)
            {
                Name = name;
            }
        }

        public enum EndPointStateChangeReason
        {
            DeviceArrival,
            DeviceRemoval
        }

        /// <summary>
        /// Payload of EndPointStateChanged: the reason, the endpoint's description and the endpoint
        /// instance, all fixed at construction.
        /// </summary>
        public class EndPointStateChangeArg : EventArgs
        {
            public EndPointStateChangeReason Reason { get; private set; }
            public EndPointInfo EndPointInformation { get; private set; }
            public IComEndPoint EndPoint { get; private set; }

            public EndPointStateChangeArg(EndPointStateChangeReason reason, EndPointInfo info, IComEndPoint endPoint)
            {
                Reason = reason;
                EndPointInformation = info;
                this.EndPoint = endPoint;
            }
        }

        public delegate void EndPointStateChangeDelegate(object sender, EndPointStateChangeArg e);
        /// <summary>
        /// Shared by every endpoint class hooked through ListenForStateChanges, so subscribers see
        /// changes from all of them on one event. The sender is whatever the endpoint passed.
        /// </summary>
        public static event EndPointStateChangeDelegate EndPointStateChanged;

        /// <summary>
        /// Query Enabled End Points
        /// </summary>
        /// <param name="supressNotFoundException">True to return null instead of throwing when no query method has been defined.</param>
        public static List<EndPointInfo> QueryEndPointLocation(Type T, bool supressNotFoundException, params object[] args)
        {
            // Exactly one QueryLocationAttribute is accepted; none or several are treated the same
            // as having no query method.
            List<QueryLocationAttribute> queryAttr = DNLReflection.FindAttribute<QueryLocationAttribute>(T);

            if (queryAttr.Count == 0 || queryAttr.Count > 1)
            {
                if (!supressNotFoundException) throw new InvalidOperationException("QueryDeviceLocation not supported by class " + T.ToString() + "." + Environment.NewLine + "A query method has not been defined with QueryLocationAttribute.");
                else return null;
            }

            try
            {
                // args become the argument list, so their count and types must match a public
                // static method of that name. A result that is not a List<EndPointInfo> becomes
                // null, Sort then fails, and the failure surfaces as the InvalidOperationException
                // below.
                List<EndPointInfo> l = T.InvokeMember(queryAttr[0].MethodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, args) as List<EndPointInfo>;
                // Sorted by connection string as text, not as a number: locations "0", "2", "10"
                // come back as "0", "10", "2".
                l.Sort((EndPointInfo x, EndPointInfo y) => string.Compare(x.ConnectionString, y.ConnectionString));
                return l;
            }
            catch (Exception e)
            {
                // Any failure of the call or the sort, including one thrown inside the query
                // method, is wrapped with the original kept as the inner exception.
                throw new InvalidOperationException("Unable to execute location query method on " + T.ToString() + Environment.NewLine + "Additional Details: " + e.Message, e);
            }
        }

        /// <summary>
        /// Query End Points
        /// </summary>
        /// <param name="args">Method defined Arguments for Locating the device. </param>
        public static List<EndPointInfo> QueryEndPointLocation(Type T, params object[] args)
        {
            // Without the flag, a missing or ambiguous query method always throws.
            return QueryEndPointLocation(T, false, args);
        }

        /// <summary>
        /// Query Enabled End Points
        /// </summary>
        public static List<EndPointInfo> QueryEndPointLocation<T>(params object[] args) where T : class, IComEndPoint
        {
            return QueryEndPointLocation(typeof(T), false, args);
        }

        /// <summary>
        /// Query Enabled End Points
        /// </summary>
        /// <param name="supressNotFoundException">True to return null instead of throwing when no query method has been defined.</param>
        public static List<EndPointInfo> QueryEndPointLocation<T>(bool supressNotFoundException, params object[] args) where T : class, IComEndPoint
        {
            return QueryEndPointLocation(typeof(T), supressNotFoundException, args);
        }

        public static EndPointInfo QueryEndPointInfo(Type T, string connectString, IDictionary<string, string> args)
        {
            List<QueryEndPointInfoAttribute> queryAttr = DNLReflection.FindAttribute<QueryEndPointInfoAttribute>(T);
            // Applies the same exactly-one rule as location queries, but there is no option to
            // return null instead of throwing.
            if (queryAttr.Count == 0 || queryAttr.Count > 1) throw new InvalidOperationException("QueryDeviceLocation not supported by class " + T.ToString() + "." + Environment.NewLine + "A query method has not been defined with QueryLocationAttribute.");

            try
            {
                // The connection string and the dictionary are the two arguments, so the target's
                // parameter types must accept the objects actually passed.
                EndPointInfo ret = T.InvokeMember(queryAttr[0].MethodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] { connectString, args }) as EndPointInfo;
                return ret;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Unable to execute location query method on " + T.ToString() + Environment.NewLine + "Additional Details: " + e.Message, e);
            }
        }

        public static IDictionary<string, string> GetEndPointConfiguration(Type endPointType)
        {
            List<ConfigSectionNameAttribute> configAttr = DNLReflection.FindAttribute<ConfigSectionNameAttribute>(endPointType);
            // Unlike the query helpers, several ConfigSectionNameAttributes are tolerated; only
            // the first one found is used.
            if (configAttr.Count == 0) throw new
                    InvalidOperationException("The endpoint type does not define a configuration section: " + endPointType.ToString());
            
            string configSectionName = configAttr[0].Name;

            // A missing section, or one of another type, yields null here and is reported as a
            // NullReferenceException.
            EndPointConfigSection config = ConfigurationManager.GetSection(configSectionName) as EndPointConfigSection;
            if (config == null) throw new 
                NullReferenceException("The configuration section \"" + configSectionName + "\" does not exist in app.config for the selected endpoint \"" + endPointType.ToString() + "\"");
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            // Each parameter element becomes one entry; two elements with the same name make Add
            // throw ArgumentException.
            foreach (ParameterElement p in config.Parameters)
                parameters.Add(p.Name, p.Value);

            return parameters;
        }

        public static IDictionary<string, string> GetEndPointConfiguration<T>() where T : IComEndPoint
        {
            return GetEndPointConfiguration(typeof(T));
        }

        public static void ListenForStateChanges(Type endPointType)
        {
            List<StateChangeEventAttribute> stateAttr = DNLReflection.FindAttribute<StateChangeEventAttribute>(endPointType);
            if (stateAttr.Count == 0 || stateAttr.Count > 1) throw new InvalidOperationException("ListenForStateChanges not supported by class " + endPointType.ToString() + "." + Environment.NewLine + "A event has not been defined with StateChangeEventAttribute.");
            try
            {
                // The event is looked up only as static and non-public. A public or instance event
                // is not found, ei is null, and the resulting exception is wrapped below.
                EventInfo ei = endPointType.GetEvent(stateAttr[0].EventName, BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo addMethod = ei.GetAddMethod(true);              
                MethodInfo removeMethod = ei.GetRemoveMethod(true);

                // A new delegate over the same static method compares equal to earlier ones, which
                // lets the remove call detach a previous subscription.
                Delegate delEvent = new EndPointStateChangeDelegate(ListenEndPointChanged);

                // Removing before adding keeps repeated calls from subscribing twice, so each
                // state change is forwarded once.
                removeMethod.Invoke(null, BindingFlags.Static | BindingFlags.NonPublic, null, new Delegate[] { delEvent }, System.Globalization.CultureInfo.CurrentCulture);
                addMethod.Invoke(null, BindingFlags.Static | BindingFlags.NonPublic, null, new Delegate[] { delEvent }, System.Globalization.CultureInfo.CurrentCulture);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Unable to listen for state change event on " + endPointType.ToString() + Environment.NewLine + "Additional Details: " + e.Message, e);
            }
        }

        static void ListenEndPointChanged(object sender, EndPointStateChangeArg e)
        {
            // With no subscribers to the public event, the change is dropped.
            if (EndPointStateChanged != null) EndPointStateChanged(sender, e);
        }
    }
}
