using System.Reflection;
using Castle.MonoRail.Framework;
using eDocument.Controls;
using eDocument.Core.Model;
using eDocument.Viewer.Model.Context;
using Enterprise.Tests.Scripts;
using Garnoto.Components;
using Xunit;

namespace Enterprise.Tests.Portal
{
	/// <summary>
	/// The viewer's panel and grid components, rendered one after another into one page's bag as the page's views
	/// render them, and what they leave there for the rows.
	/// </summary>
	public class ViewComponentTests
	{
		readonly GeneratedScriptTests.Context page = new GeneratedScriptTests.Context();

		void Render(ViewComponent component, string parameter, object value)
		{
			page.ContextVars["viewerContext"] = new ViewerContext { CoreModel = new CoreModel() };
			page.ComponentParameters.Clear();
			page.ComponentParameters[parameter] = value;
			typeof(ViewComponent).GetMethod("Run", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(component, new object[] { null, page });
		}

		[Fact]
		public void EachPanelOffersToDeleteRowsByItsOwnRowCount()
		{
			Render(new PanelComponent(), "panel", new Panel { OuterGuid = "A", MinRows = 0, MaxRows = 3 });
			Assert.Equal(true, page.ContextVars["canDelete"]);
			Render(new PanelComponent(), "panel", new Panel { OuterGuid = "B", MinRows = 1, MaxRows = 3 });
			Assert.Equal(false, page.ContextVars["canDelete"]);
		}

		[Fact]
		public void AGridWithoutAColumnListRenders()
		{
			Render(new DataGridComponent(), "grid", new DataGrid { OuterGuid = "G", MaxRows = 2, RowTemplate = new RowTemplate { RowColumns = null } });
		}
	}
}
