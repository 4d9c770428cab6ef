namespace Garnoto.Controllers;

using Filters;

using Helpers;

using System;

using Castle.MonoRail.Framework;

using Resources;

using eDocument.Core.Services;

/// <summary>
/// CultureFilter sets the request's culture, so the resource texts are shown in it.
/// </summary>
[Helper(typeof(ResHelper))]
[Resource("res", "Garnoto.Resources.Resource")]
[Filter(ExecuteWhen.BeforeAction, typeof(CultureFilter), ExecutionOrder = 0)]
public class UnknownConsumerController : SmartDispatcherController
{
	public void Index(string consumer)
	{
		// The raw organisation name is passed to the view for display.
		this.PropertyBag["consumer"] = consumer;
	}

	public void Unavailable(string consumer)
	{
		this.PropertyBag["consumer"] = consumer;
	}
}
