/*
 * Presents a ViewerContext and core model to views as a form. Simple properties read the document,
 * iterator and template. IsToBeSigned and IsToBePaid combine consumer modules, consumer settings
 * and document content to decide whether signing or payment applies. Each check is a chain of
 * lambdas joined with &&, so later, costlier or throwing checks run only when earlier ones pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brevity;
using Castle.MonoRail.Framework;
using eDocument.Controls;
using eDocument.Core.Model;
using eDocument.Core.Services.Service;
using eDocument.DOM;
using eDocument.Integration.Dibs;
using eDocument.Viewer.Model.Context;
using Garnoto.Controllers;
using Garnoto.Resources;
using Newtonsoft.Json;

namespace Garnoto.Models
{
    public class Form
    {
        private readonly ViewerContext _viewerContext;
        private readonly ICoreModel _coreModel;

        /// <summary>
        /// viewerContext is required; coreModel is stored as given and passed to the iterator and
        /// signer lookups.
        /// </summary>
        public Form(ViewerContext viewerContext, ICoreModel coreModel)
        {
            if (viewerContext == null) throw new ArgumentNullException(@"viewerContext");
            _viewerContext = viewerContext;
            _coreModel = coreModel;
        }

        public string PaymentAmount
        {
            get
            {
                // When the form is not payable the result is "N/A". Otherwise the amount uses the
                // current culture's "N" format, so 1234.5 shows as "1,234.50" under en-US.
                if (!IsToBePaid()) return @"N/A";
                return PaymentInfo.GetAmount(_viewerContext.Iterator.Document, _viewerContext.CoreModel).ToString(@"N");
            }
        }

        public bool IsToBeSigned()
        {
            // No subscription context means no signing, decided before any lambda runs.
            if (_viewerContext.SubscriptionContext == null) return false;

            Func<bool> storline = () => _viewerContext.ConsumerContext.Consumer.AdditionalModules.Contains("Kommune24-7.DifiSignering");
            Func<bool> subscription = () => _viewerContext.SubscriptionContext.DifiSign;
            Func<bool> organisation = () => !String.IsNullOrEmpty(_viewerContext.ConsumerContext.Consumer.OrgNo);
            // Requires exactly one signer field, and that field must be required. None returns
            // false, two or more throw listing their names, and a single optional signer throws.
            Func<bool> signer = delegate
                                    {
                                        if (Global.FakeIdPortenLoginForSignTesting) ViewerController.FakeLogin(@"01010112345");

                                        var signers = _viewerContext.Iterator.Document.GetSigners(_coreModel);
                                        if (signers == null || !signers.Any()) return false;
                                        if (signers.Count() > 1) throw new Exception(String.Format(@"Støtter foreløpig kun 1 signatar. Fant {0} signatarer: {1}", signers.Count(), signers.Select(field => field.Name).WrapWith(@"""").Join(@", ")));

                                        var signerField = signers.FirstOrDefault();
                                        if (!signerField.Required) throw new Exception(String.Format(@"Fødselsnummerfelt med Signatar=true må være obligatorisk: {0}", signerField.Name));

                                        return true;
                                    };

            return storline() && subscription() && organisation() && signer();
        }

        public bool IsToBePaid()
        {
            Func<bool> storline = () => _viewerContext.ConsumerContext.Consumer.AdditionalModules.Contains("Kommune24-7.Dibs");
            // True only when the consumer's PropertyBag text has a "dibs" entry whose JSON
            // contains both MerchantId and HmacKey. An empty PropertyBag gives false.
            Func<bool> organisation = delegate
                                          {
                                              if (String.IsNullOrEmpty(_viewerContext.ConsumerContext.Consumer.PropertyBag)) return false;

                                              var dictionary = _viewerContext.ConsumerContext.Consumer.PropertyBag.ToDictionary(@"=", "\n", "#");
                                              if (!dictionary.ContainsKey(@"dibs")) return false;

                                              var dibs = dictionary[@"dibs"].FromJson<Dictionary<string, string>>();
                                              if (!dibs.ContainsKey(@"MerchantId")) return false;
                                              if (!dibs.ContainsKey(@"HmacKey")) return false;

                                              return true;
                                          };
            // A zero or negative document amount turns payment off even when the module and
            // settings are present.
            Func<bool> form = () => PaymentInfo.GetAmount(_viewerContext.Iterator.Document, _viewerContext.CoreModel) > 0;

            return storline() && organisation() && form();
        }

        public bool IsNew { get; set; }

        /// <summary>
        /// Reads the static ViewerContext.IsShowingSummaryPage rather than the wrapped instance, as
        /// HasVisitedSummaryPage does.
        /// </summary>
        public bool IsSummary { get { return ViewerContext.IsShowingSummaryPage; } }

        public bool IsValid { get { return !_viewerContext.HasValidationErrors(); } }

        public string Name { get { return _viewerContext.Iterator.Document.Caption; } }

        public Section CurrentPage { get { return _viewerContext.Iterator.CurrentSection; } }

        /// <summary>
        /// On the summary page going back is allowed whatever the iterator says.
        /// </summary>
        public bool CanMovePrevious { get { return ViewerContext.IsShowingSummaryPage || _viewerContext.Iterator.CanMovePrevious(_coreModel); } }

        public bool HasVisitedSummaryPage
        {
            get { return ViewerContext.HasVisitedSummaryPage; }
        }

        /// <summary>
        /// The last page is the one from which the iterator cannot move forward.
        /// </summary>
        public bool IsOnLastPage { get { return !_viewerContext.Iterator.CanMoveNext(_coreModel); } }
        public string Id
        {
            get
            {
                // Preview mode shows the Resource.Preview text instead of the template's short
                // name.
                if (_viewerContext.ViewerMode == eDocument.Viewer.Util.ViewerMode.Preview) return Resource.Preview;
                return _viewerContext.Template.ShortName;
            }
        }
        public bool FriendlyPDFPrint { get { return _viewerContext.Template.FriendlyPDFPrint; } }
        public int VersionNumber { get { return _viewerContext.Template.VersionNumber; } }
    }
}
