// Stand-in for Microsoft.Practices.EnterpriseLibrary.ExceptionHandling (the Enterprise Library
// exception handling block), which no package registry here serves. It keeps the library's way of
// working: the application's configuration file names the policies, and each policy lists the
// handler types that run, in order, for an exception handled under it:
//
//   <configSections>
//     <section name="exceptionHandling" type="Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionHandlingSection, Microsoft.Practices.EnterpriseLibrary.ExceptionHandling" />
//   </configSections>
//   <exceptionHandling>
//     <policy name="Log Only">
//       <handler type="Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.LoggingExceptionHandler, Microsoft.Practices.EnterpriseLibrary.ExceptionHandling" logFile="errors.log" />
//     </policy>
//   </exceptionHandling>
//
// A handler type implements IExceptionHandler and has a constructor taking the handler element's
// attributes. Only the members the project calls are here.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Xml;

namespace Microsoft.Practices.EnterpriseLibrary.ExceptionHandling
{
    public interface IExceptionHandler
    {
        Exception HandleException(Exception exception, Guid handlingInstanceId);
    }

    public static class ExceptionPolicy
    {
        /// <summary>
        /// Runs the handlers of the named policy. It never throws: a handler that fails, or a
        /// policy that is not configured, leaves the exception unhandled and returns true
        /// ("rethrow recommended"); false means the policy handled it.
        /// </summary>
        public static bool HandleException(Exception exceptionToHandle, string policyName)
        {
            try
            {
                List<IExceptionHandler> handlers;
                ExceptionHandlingSection section = ConfigurationManager.GetSection("exceptionHandling") as ExceptionHandlingSection;
                if (section == null || !section.Policies.TryGetValue(policyName, out handlers))
                {
                    return true;
                }
                Guid id = Guid.NewGuid();
                Exception current = exceptionToHandle;
                foreach (IExceptionHandler handler in handlers)
                {
                    current = handler.HandleException(current, id);
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Reads the exceptionHandling section: its policies and their handler objects.
    /// </summary>
    public class ExceptionHandlingSection : IConfigurationSectionHandler
    {
        public Dictionary<string, List<IExceptionHandler>> Policies = new Dictionary<string, List<IExceptionHandler>>();

        public object Create(object parent, object configContext, XmlNode section)
        {
            ExceptionHandlingSection result = new ExceptionHandlingSection();
            foreach (XmlNode policy in section.SelectNodes("policy"))
            {
                List<IExceptionHandler> handlers = new List<IExceptionHandler>();
                foreach (XmlNode handler in policy.SelectNodes("handler"))
                {
                    NameValueCollection attributes = new NameValueCollection();
                    foreach (XmlAttribute attribute in handler.Attributes)
                    {
                        attributes[attribute.Name] = attribute.Value;
                    }
                    Type type = Type.GetType(attributes["type"], true);
                    handlers.Add((IExceptionHandler)Activator.CreateInstance(type, attributes));
                }
                result.Policies[policy.Attributes["name"].Value] = handlers;
            }
            return result;
        }
    }
}
