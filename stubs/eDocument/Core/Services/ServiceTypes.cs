// Stand-in for the eDocument forms engine (eDocument.Viewer): the data contracts of the core
// server's service (responses, consumers, templates, categories, instances, devices).
using System;
using System.Collections.Generic;

namespace eDocument.Core.Services.Service
{
    /// <summary>The base of every answer from the core server: success, or an error code with a message.</summary>
    [Serializable]
    public class Response
    {
        private string _errorReference;

        /// <summary>Null on success; "EDOCSERVER-nn" when the call failed.</summary>
        public string ErrorCode { get; set; }

        public string Message { get; set; }

        public bool IsSuccess
        {
            get { return string.IsNullOrEmpty(ErrorCode); }
        }

        /// <summary>The id a failure is logged under; one is made up for a failure that has none.</summary>
        public string ErrorReference
        {
            get
            {
                if (_errorReference == null && !IsSuccess) _errorReference = Guid.NewGuid().ToString();
                return _errorReference;
            }
            set { _errorReference = value; }
        }

        internal T Fail<T>(string errorCode, string message) where T : Response
        {
            ErrorCode = errorCode;
            Message = message;
            return (T)this;
        }
    }

    [Serializable]
    public class Consumer
    {
        public Guid ConsumerID { get; set; }

        /// <summary>The short name in the portal's URLs, e.g. "demo".</summary>
        public string Username { get; set; }

        public string Name { get; set; }

        public string OrgNo { get; set; }

        /// <summary>The URL of the consumer's logo; empty when it has none.</summary>
        public string Vpn { get; set; }

        /// <summary>The extra modules the consumer has, separated by ';'.</summary>
        public string AdditionalModules { get; set; }

        /// <summary>Free key=value lines, one a line, '#' starting a comment.</summary>
        public string PropertyBag { get; set; }

        public int OperationModel { get; set; }

        public List<string> AvailableCultures { get; set; }

        /// <summary>The consumer's server is down (consumers.xml: unavailable="true"): GetConsumerContext fails.</summary>
        internal bool Unavailable { get; set; }

        internal Consumer Clone()
        {
            var copy = (Consumer)MemberwiseClone();
            copy.AvailableCultures = AvailableCultures == null ? null : new List<string>(AvailableCultures);
            return copy;
        }
    }

    [Serializable]
    public class ConsumerContext
    {
        public Consumer Consumer { get; set; }
    }

    [Serializable]
    public class eDocumentTemplateCategory
    {
        public Guid eDocumentTemplateCategoryID { get; set; }

        public string Code { get; set; }

        public string Caption { get; set; }
    }

    /// <summary>A template as the lists of a consumer show it.</summary>
    [Serializable]
    public class eDocumentTemplateListItem
    {
        public Guid eDocumentTemplateID { get; set; }

        public string ShortName { get; set; }

        public string Name { get; set; }

        public string FormID { get; set; }

        /// <summary>-1 when the template follows the consumer's operation model.</summary>
        public int OperationModel { get; set; }

        public bool IsExternalLink { get; set; }

        public string ExternalLinkUrl { get; set; }
    }

    /// <summary>One version of a template, with its form definition.</summary>
    [Serializable]
    public class eDocumentTemplate
    {
        public Guid eDocumentTemplateID { get; set; }

        public Guid eDocumentTemplateVersionID { get; set; }

        public string ShortName { get; set; }

        public string Name { get; set; }

        public string FormID { get; set; }

        public int VersionNumber { get; set; }

        /// <summary>The form definition of this version, as stored.</summary>
        public byte[] VersionBinary { get; set; }

        public int? RequiredSecurityLevel { get; set; }

        public bool FriendlyPDFPrint { get; set; }

        /// <summary>The device this template is a variant for (with the template it varies), or null.</summary>
        public string DeviceName { get; set; }

        public Guid DeviceId { get; set; }

        public string ParentShortName { get; set; }

        /// <summary>The workflow of the template, null when it has none.</summary>
        public Flow Flow { get; set; }
    }

    [Serializable]
    public class Flow
    {
        public List<FlowRule> Rules { get; set; }
    }

    [Serializable]
    public class FlowStatus
    {
        public string Name { get; set; }
    }

    /// <summary>A step of a workflow: from one status to another, optionally only when a field holds a value.</summary>
    [Serializable]
    public class FlowRule
    {
        public string Name { get; set; }

        public FlowStatus FromStatus { get; set; }

        public FlowStatus ToStatus { get; set; }

        /// <summary>The name of the field the rule requires a value in, or null.</summary>
        public string ConditionField { get; set; }

        public string ConditionValue { get; set; }
    }

    /// <summary>A saved or submitted form.</summary>
    [Serializable]
    public class Instance
    {
        public Guid InstanceID { get; set; }

        public string ReferenceNumber { get; set; }

        public string ShortName { get; set; }

        public string FormID { get; set; }

        public int VersionNumber { get; set; }

        public string InstanceName { get; set; }

        public string InstanceNamePostfix { get; set; }

        public bool IsSubmitted { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime UpdatedOn { get; set; }

        public string UserId { get; set; }

        public Guid ConsumerID { get; set; }

        public string SubmittedByConsumerName { get; set; }

        public string SubmittedByConsumerUsername { get; set; }

        /// <summary>key=value lines about the instance (payment and the like).</summary>
        public string Meta { get; set; }

        public int? SavedWithSecurityLevel { get; set; }

        public string FlowAuthorizationType { get; set; }
    }

    /// <summary>A kind of device with its own template variants; Capabilites holds name=value lines matched against the browser.</summary>
    [Serializable]
    public class Device
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Capabilites { get; set; }
    }

    [Serializable]
    public class TemplateWithDevice
    {
        public string ShortName { get; set; }

        public string ParentShortName { get; set; }

        public string DeviceName { get; set; }
    }

    /// <summary>A value kept for a user, filled into the field of that name in new forms.</summary>
    [Serializable]
    public class PrefillData
    {
        public PrefillData()
        {
        }

        public PrefillData(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }

        public string Value { get; set; }
    }

    public enum ConsumerShareMode
    {
        OpenAccess,
        ConsumerOnly
    }

    [Serializable]
    public class CopySettings
    {
        public bool CopyAttachmentsAndNotes { get; set; }
    }

    [Serializable] public class GetServerVersionResponse : Response { public string InformationalVersion { get; set; } }

    [Serializable] public class GetConsumerContextResponse : Response { public ConsumerContext ConsumerContext { get; set; } }

    [Serializable] public class GetCategoriesResponse : Response { public eDocumentTemplateCategory[] Categories { get; set; } }

    [Serializable] public class GetTemplatesResponse : Response { public eDocumentTemplateListItem[] Templates { get; set; } }

    [Serializable] public class GetTemplatesWithDeviceResponse : Response { public TemplateWithDevice[] TemplatesWithDevices { get; set; } }

    [Serializable] public class GetEDocumentTemplateResponse : Response { public eDocumentTemplate eDocumentTemplate { get; set; } }

    [Serializable] public class GetRequiredSecurityLevelResponse : Response { public int? RequiredSecurityLevel { get; set; } }

    [Serializable] public class GetInstanceResponse : Response { public Instance Instance { get; set; } }

    [Serializable] public class GetInstanceMetaResponse : Response { public Instance Instance { get; set; } }

    [Serializable] public class GetInstancesResponse : Response { public Instance[] Instances { get; set; } }

    [Serializable] public class DeleteInstanceResponse : Response { }

    [Serializable] public class SetPrefillDataResponse : Response { }

    [Serializable] public class GetInstanceHtmlResponse : Response { public string Html { get; set; } }

    [Serializable] public class GetTemplatePdfResponse : Response { public byte[] PdfBinary { get; set; } public string FormID { get; set; } public string TemplateName { get; set; } }

    [Serializable] public class GetInstancePdfResponse : Response { public string ReferenceNumber { get; set; } public byte[] PdfBinary { get; set; } }

    [Serializable] public class GetSubmitUserDataResponse : Response { public string Json { get; set; } }

    [Serializable] public class DeleteSubmitUserDataResponse : Response { }

    /// <summary>The consumer lookup of the core server.</summary>
    public interface ICoreService
    {
        GetConsumerContextResponse GetConsumerContext(string consumerUsername);
    }
}
