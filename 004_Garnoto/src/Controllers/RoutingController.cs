/*
 * Translates requests in an old URL format into the current path scheme and redirects to it. Index
 * fills the instance fields in order: first the consumer ID, then the template and instance IDs.
 * GetTemplateProperties and GetReferenceNumber read those IDs to fetch a short name and a
 * reference number from CoreService.Default. The chosen path accumulates in _redirectUrl, and
 * CreateQueryString puts the remaining query parameters in _redirectParameters. Both are joined
 * for the redirect, so every helper depends on Index having set the fields first.
 */
namespace Garnoto.Controllers;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Web;

using eDocument.Core.Model;
using eDocument.Core.Services;

using log4net;
using Resources;

using Castle.MonoRail.Framework;

using Exceptions;

[Rescue(typeof(RescueController))]
public class RoutingController : SmartDispatcherController
{
	private static readonly ILog Log = LogManager.GetLogger(typeof(RoutingController).FullName);

	private readonly StringBuilder _redirectParameters = new StringBuilder();
	private readonly StringBuilder _redirectUrl = new StringBuilder();
	private Guid _consumerID;
	private Guid _instanceID;
	private string _shortname;
	private Guid _templateID;

	public void Index(string foldername, string filename, string subscriberConsumerID, string eDocumentTemplateID, string eDocumentInstanceID, string culture)
	{
		// With no filename, production goes to the info page and other environments go to a fixed
		// path under the application.
		if (filename == null)
		{
			if (Global.IsProd(Request))
				((IRedirectSupport)this.Response).RedirectToUrl(Resource.InfoPageUrl);
			else
				((IRedirectSupport)this.Response).RedirectToUrl(Context.ApplicationPath + "/9998");
		}
		else
		{
			Log.WarnFormat("URL has old format: {0}, Request.UrlReferrer: {1}", this.Request.Url, this.Request.UrlReferrer);

			// new Guid throws FormatException on text that is not a GUID, so a malformed ID fails
			// here rather than being treated as empty.
			if (string.IsNullOrEmpty(subscriberConsumerID)) { throw new KomException("err7"); }
			this._consumerID = new Guid(subscriberConsumerID);

			// Null comes back both for an empty consumer ID and for a failed service call, so both
			// end in err29.
			var consumerUsername = this.GetConsumerUsername();
			if (string.IsNullOrEmpty(consumerUsername))
			{
				throw new KomException("err29");
			}
			// Absent IDs leave the fields at Guid.Empty, which the lookups below treat as nothing
			// to fetch.
			if (!String.IsNullOrEmpty(eDocumentTemplateID)) this._templateID = new Guid(eDocumentTemplateID);
			if (!String.IsNullOrEmpty(eDocumentInstanceID)) this._instanceID = new Guid(eDocumentInstanceID);

			this.GetTemplateProperties();
			var referenceNumber = this.GetReferenceNumber();

			if (!String.IsNullOrEmpty(Context.ApplicationPath)) _redirectUrl.Append(Context.ApplicationPath);

			// Matching is case-insensitive through ToLower. With username "abc", "Index" gives
			// "/abc" and "personvernerklaring" gives "/abc/personvern".
			if (filename.ToLower() == "index") _redirectUrl.Append("/" + consumerUsername);
			else if (filename.ToLower() == "personvernerklaring") _redirectUrl.Append("/" + consumerUsername + "/personvern");
			else if (filename.ToLower() == "viewer" || filename.ToLower() == "prompt" || filename.ToLower() == "requestdispatcher" || filename.ToLower() == "kommune24-7blankett")
			{
				//Skjema
				if (_templateID != Guid.Empty)
				{
					// A template ID takes precedence over an instance ID. If neither is set, only
					// the application path and the query are used.
					if (string.IsNullOrEmpty(this._shortname))
					{
						throw new KomException("err30");
					}
					if (filename.ToLower() == "kommune24-7blankett")
					{
						// A null culture concatenates as empty. With short name "form1", culture
						// "en" gives "/abc/form1/pdf/en", and no culture gives "/abc/form1/pdf".
						if (!string.IsNullOrEmpty(culture))
							culture = "/" + culture;
						_redirectUrl.Append("/" + consumerUsername + "/" + _shortname + "/pdf" + culture);

					}
					else
						_redirectUrl.Append("/" + consumerUsername + "/" + _shortname);
				}
				else if (_instanceID != Guid.Empty)
				{
					if (string.IsNullOrEmpty(referenceNumber))
					{
						throw new KomException("err31");
					}
					// For example, "/abc/sak/" followed by the instance's reference number.
					_redirectUrl.Append("/" + consumerUsername + "/sak/" + referenceNumber);
				}
			}
			else
			{
				// Any other filename is rejected before a redirect is issued.
				throw new KomException("err32");
			}

			this.CreateQueryString();
			this.RedirectToUrl(_redirectUrl + _redirectParameters.ToString());
		}
	}

	private string GetConsumerUsername()
	{
		if (this._consumerID == Guid.Empty) return null;

		var response = CoreService.Default.GetConsumerContext(this._consumerID);
		if (response.IsSuccess) return response.ConsumerContext.Consumer.Username;
		return null;
	}

	private void GetTemplateProperties()
	{
		if (this._templateID != Guid.Empty)
		{
			var response = CoreService.Default.GetEDocumentTemplate(this._templateID);
			if (!response.IsSuccess)
				throw new CoreServiceException(response);

			this._shortname = response.eDocumentTemplate.ShortName;
		}
	}

	private string GetReferenceNumber()
	{
		if (this._instanceID != Guid.Empty)
		{
			var response = CoreService.Default.GetInstance(this._instanceID);
			if (!response.IsSuccess)
				throw new CoreServiceException(response);

			return response.Instance.ReferenceNumber;
		}

		return null;
	}

	/// <summary>
	/// Copies the request query except subscriberConsumerID, eDocumentTemplateID, eDocumentInstanceID and
	/// culture; names and values are URL encoded again, and the Hashtable gives no fixed key order.
	/// </summary>
	private void CreateQueryString()
	{
		var parameters = new Hashtable();
		foreach (string key in Request.QueryString.Keys)
		{
			if (!string.IsNullOrEmpty(key))
			{
				if (key.ToLower() != "subscriberconsumerid" && key.ToLower() != "edocumenttemplateid" &&
					key.ToLower() != "edocumentinstanceid" && key.ToLower() != "culture")
				{
					// QueryString.Get joins repeated values with commas, so a=1&a=2 ends up as one
					// entry that is encoded as a=1%2c2.
					if (!parameters.ContainsKey(key)) parameters.Add(key, Request.QueryString.Get(key));
				}
			}
		}

		if (parameters.Keys.Count > 0)
		{
			this._redirectParameters.Append("?");
			foreach (string key in parameters.Keys)
				_redirectParameters.Append(HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode((string)parameters[key]) + "&");

			// Drops the trailing "&", so "?a=1&b=2&" becomes "?a=1&b=2".
			if (_redirectParameters.Length != 0)
				this._redirectParameters.Remove(_redirectParameters.Length - 1, 1);
		}
	}
}
