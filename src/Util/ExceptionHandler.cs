/*
 * Takes caught exceptions through a set of virtual overloads, each of which forwards to the
 * five-argument HandleException and passes null for the arguments it lacks; a subclass can
 * override any of them. Of these, only the three-argument overload also writes to the log, adding
 * the type name and the exception's full text to AldeVio.log through Common.WriteToLog.
 */
using System;
using System.Reflection;
using System.Windows;

namespace AldeVio.Util
{
    public class ExceptionHandler
    {
        public ExceptionHandler()
        {
        }


        /// <summary>
        /// The type name comes from the declaring type of the delegate's method. A null delegate
        /// passes a null name on.
        /// </summary>
        public virtual void HandleException(Exception exception, Delegate handler, bool displayError, MemberInfo catchingType)
        {
            string declaringTypeName = null;

            if (handler != null)
                declaringTypeName = handler.Method.DeclaringType.Name;

            HandleException(exception, declaringTypeName, displayError, catchingType);
        }


        public virtual void HandleException(Exception exception,
                                            string declaringTypeName,
                                            bool displayError = false)
        {
            // Write full log of the exception to the log file
            HandleException(exception, declaringTypeName, displayError, null, null);
            // This runs after the forwarding call. exception.ToString() includes the type, the
            // message and the stack trace.
            Common.WriteToLog(declaringTypeName + " :  " + exception);
        }

        public virtual void HandleException(
            Exception exception,
            string declaringTypeName,
            bool displayError, string message)
        {
            HandleException(exception, declaringTypeName, displayError, null, message);
        }

        public virtual void HandleException(Exception exception,
                                            string declaringTypeName,
                                            bool displayError,
                                            MemberInfo catchingType)
        {
            HandleException(exception, declaringTypeName, displayError, catchingType, null);
        }

        public virtual void HandleException(Exception exception,
                                            string declaringTypeName,
                                            bool displayError,
                                            MemberInfo catchingType, string message)
        {
            

        }


        public virtual void HandleError(string source, string displayMessage, string detailedErrorMessage)
        {
            
        }

    }

}
