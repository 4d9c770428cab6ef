// Stand-in for the eDocument forms engine (eDocument.Viewer): the viewer's small types: modes,
// errors, events, settings, workflow authorization and the buttons' rule matching.
using System;
using System.Configuration;
using System.Globalization;
using eDocument.Controls;
using eDocument.Core.Services;
using eDocument.Core.Services.Service;
using eDocument.Viewer.Events;
using eDocument.Viewer.Model.Context;

namespace eDocument.Viewer.Util
{
    public enum ViewerMode
    {
        Unknown,
        New,
        Resume,
        Preview
    }

    /// <summary>A workflow authorization that lets everyone in; an instance stores its type's FullName once authorized.</summary>
    public class AuthorizedTrue : IFlowAuthorization
    {
        public bool Authorize(AuthorizeEventArgs args)
        {
            return true;
        }
    }

    /// <summary>Decides whether the user may go on with a form in a workflow step (named by its type in the template).</summary>
    public interface IFlowAuthorization
    {
        bool Authorize(AuthorizeEventArgs args);
    }
}

namespace eDocument.Viewer.Common
{
    /// <summary>An error the viewer reports to its host.</summary>
    public interface IErrorInformation
    {
        void Log();

        string Message { get; set; }

        string ErrorCode { get; set; }

        string ErrorReference { get; set; }
    }
}

namespace eDocument.Viewer.Events
{
    /// <summary>Raised when a form needs a higher ID-porten security level than the user has.</summary>
    public class RequiresHigherSecurityLevelArgs : EventArgs
    {
        public int RequiredSecurityLevel { get; set; }
    }

    /// <summary>Raised when a workflow step needs authorization; AuthorizationType names the type that decides.</summary>
    public class AuthorizeEventArgs : EventArgs
    {
        public string AuthorizationType { get; set; }

        public string NotAuthorizedMessage { get; set; }

        public bool? IsAuthorized { get; set; }
    }
}

namespace eDocument.Viewer.Services
{
    /// <summary>An answer of the viewer's own services: an error code with a message, or success, as the core server's.</summary>
    [Serializable]
    public class Response : eDocument.Core.Services.Service.Response
    {
    }

    /// <summary>A language a form is available in.</summary>
    [Serializable]
    public class Resource
    {
        public CultureInfo CultureInfo { get; set; }
    }
}

namespace eDocument.Viewer.Model
{
    using eDocument.Viewer.Util;

    /// <summary>The viewer's settings, from the "eDocument" configuration section.</summary>
    public class ViewerSettings
    {
        public string ServerUrl { get; set; }

        public bool MatchVersion { get; set; }
    }

    public static class ViewerModel
    {
        /// <summary>The settings of the named section; defaults when the configuration has none.</summary>
        public static ViewerSettings ReadSettings(string sectionName)
        {
            var section = ConfigurationManager.GetSection(sectionName) as Config;
            if (section == null || section.Server == null) return new ViewerSettings();
            return new ViewerSettings { ServerUrl = section.Server.Url, MatchVersion = section.Server.MatchVersion };
        }

        /// <summary>Lets the type the AuthorizationType names decide; a type that cannot be found or used denies.</summary>
        public static void AuthorizeUsingType(AuthorizeEventArgs args)
        {
            var type = Type.GetType(args.AuthorizationType, false, true) ?? typeof(ViewerModel).Assembly.GetType(args.AuthorizationType, false, true);
            if (type == null || !typeof(IFlowAuthorization).IsAssignableFrom(type))
            {
                args.IsAuthorized = false;
                args.NotAuthorizedMessage = "Workflow - unknown authorization type: " + args.AuthorizationType;
                return;
            }
            args.IsAuthorized = ((IFlowAuthorization)Activator.CreateInstance(type)).Authorize(args);
        }
    }
}

namespace eDocument.Viewer.Controls
{
    /// <summary>The button on the summary page that submits the form (or moves it along its workflow).</summary>
    public static class ForwardSummarySubmitNavigatorButton
    {
        /// <summary>Whether the rule applies to the form as filled in: it has no condition, or its field holds its value.</summary>
        public static bool IsFlowRuleMatch(FlowRule rule, ViewerContext context, Action<string> onError)
        {
            if (string.IsNullOrEmpty(rule.ConditionField)) return true;
            var field = context.Iterator.Document.GetFirstFieldWithName(rule.ConditionField) as InputField;
            if (field == null)
            {
                onError(string.Format("Workflow rule '{0}' names a field the form does not have: {1}", rule.Name, rule.ConditionField));
                return false;
            }
            var choice = field as MultipleChoiceControl;
            if (choice != null) return Array.Exists(choice.GetSelectedNames(context.CoreModel), n => string.Equals(n, rule.ConditionValue, StringComparison.OrdinalIgnoreCase));
            return string.Equals(field.GetStringValue(context.CoreModel) ?? "", rule.ConditionValue ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }
}
