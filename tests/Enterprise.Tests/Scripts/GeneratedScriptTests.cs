/*
 * Checks that the scripts the view components write for conditions and calculations give the same
 * results in a browser as the server-side model does. Test fields are built on one section and
 * rendered through ConditionScriptComponent, CalculationScriptComponent and
 * UpdatedCalculationScriptComponent. The scripts then run in one Node.js process together with
 * garnoto.js and a small harness for the document and jQuery. Each case sets field values in the
 * harness and reads back visibility or output values. The same values are then set in a CoreModel
 * and Evaluate or Execute is run, and the two results are compared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Castle.MonoRail.Framework;
using eDocument.Controls;
using eDocument.Controls.Calculation;
using eDocument.Core;
using eDocument.Core.Model;
using eDocument.DOM;
using eDocument.Viewer.Model.Context;
using Garnoto.Components;
using Xunit;

namespace Enterprise.Tests.Scripts
{
	/// <summary>
	/// The scripts the condition and calculation components generate, run in Node.js with garnoto.js (Harness stands in for
	/// the page and jQuery): they do what operators and calculations mean, as ConditionCollection.Evaluate and Calculation.Execute.
	/// </summary>
	public class GeneratedScriptTests
	{
		/// <summary>
		/// els keeps a fake element per id. set marks an element as input, and only input elements
		/// are found by getElementById or by name. show returns the element's display style or ''.
		/// jQuery passes non-strings through, answers '#id' with a css getter and setter, and
		/// answers any other selector by taking the text after '^=' and returning the input
		/// elements whose id starts with it.
		/// </summary>
		const string Harness = @"var els = {};
function el(id) { return els[id] || (els[id] = { id: id, style: {} }); }
function set(id, prop, v) { el(id)[prop] = v; el(id).input = true; }
function show(id) { return el(id).style.display || ''; }
function all() { return Object.values(els).filter(e => e.input); }
global.document = { getElementById: id => els[id] && els[id].input ? els[id] : null, getElementsByName: n => all().filter(e => e.name == n) };
global.jQuery = function (s) {
	var m = /^#(\w+)$/.exec(s), e = m && el(m[1]);
	if (typeof s != 'string') return s;
	if (e) return { css: (p, v) => v === undefined ? e.style[p] : e.style[p] = v };
	return all().filter(e => e.id.indexOf(/\^=(\w+)/.exec(s)[1]) == 0);
};
";

		/// <summary>
		/// Every field is added to this one section, and the same model is used for all the
		/// server-side checks in a test.
		/// </summary>
		readonly Section page = new Section { SectionID = "p" };
		readonly CoreModel model = new CoreModel();

		T Add<T>(T field, string id, Panel panel = null) where T : Field
		{
			// The field's id is used both as its outer id and as its name, so the script element
			// ids and the model keys are the same.
			field.OuterGuid = field.Name = id;
			field.Parent = page;
			field.ParentPanel = panel;
			(panel != null ? panel.Fields : page.Fields).Add(field);
			return field;
		}

		static void Shows(Field output, bool all, Field field, LogicalOperator op, object value = null)
		{
			// Replaces any earlier conditions with a single one. All chooses whether every
			// condition or any one must hold; later conditions can be added to the collection.
			output.VisibleConditions = new ConditionCollection { All = all };
			output.VisibleConditions.Add(new Condition { ConditionField = field, LogicalOperator = op, ConditionValue = value });
			// The output is added to the collection's fields, which is how the condition is tied
			// to the field it shows or hides.
			output.VisibleConditions.FieldCollection.Add(output);
		}

		/// <summary>Renders a component as a view does, with its parameters (name, value pairs).</summary>
		string Render(ViewComponent component, params object[] parameters)
		{
			var context = new Context();
			// The iterator walks a document made only of the test section, moved to it, so the
			// component sees the fields as the current page.
			var viewer = new ViewerContext { Iterator = new eDocumentIterator(new Document { Sections = { page } }), CoreModel = model };
			viewer.Iterator.MoveTo("p");
			context.ContextVars["viewerContext"] = viewer;
			// Parameters come as name, value pairs, so i steps by 2; an odd count throws.
			for (var i = 0; i < parameters.Length; i += 2) context.ComponentParameters[parameters[i]] = parameters[i + 1];
			// Run is not public, so it is called by reflection as a view would call it, with no
			// engine context; the component writes into the context's Writer.
			typeof(ViewComponent).GetMethod("Run", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(component, new object[] { null, context });
			return context.Writer.ToString();
		}

		/// <summary>Runs the scripts, then each run (JavaScript giving a string) on a fresh page; what the runs gave.</summary>
		static List<string> Node(string scripts, IEnumerable<string> runs)
		{
			var root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "Enterprise.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
			var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".js");
			// An indirect eval runs garnoto.js in global scope, so its declarations become globals
			// the generated scripts can call; hideTableColumnHeader is then replaced with a no-op.
			File.WriteAllText(file, Harness + "(0, eval)(require('fs').readFileSync(" + Js(Path.Combine(root, "004_Garnoto", "Content", "Scripts", "garnoto.js"))
				+ ", 'utf8'));\nhideTableColumnHeader = function () {};\n" + scripts + string.Concat(runs.Select(r => "\nels = {}; console.log((function () { " + r + " })());")));
			var node = Process.Start(new ProcessStartInfo("node", "\"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			var output = node.StandardOutput.ReadToEnd();
			var errors = node.StandardError.ReadToEnd();
			node.WaitForExit();
			File.Delete(file);
			// A failing script fails the test, with Node's error output as the message.
			Assert.True(node.ExitCode == 0, errors);
			// Drops the final newline and splits, giving one entry per run in order; a result that
			// holds a newline would shift all later entries.
			return output.Remove(output.Length - 1).Split('\n').ToList();
		}

		static string Js(string s)
		{
			// Backslashes are doubled before quotes are escaped; the other order would double the
			// backslash added for each quote.
			return "'" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
		}

		/// <summary>The script that gives the field the value in the browser (for a choice the chosen names, ';' between).</summary>
		static string Dom(Field field, string value)
		{
			var id = field.OuterGuid;
			var choice = field as MultipleChoiceControl;
			if (choice == null) return "set('" + id + "', 'value', " + Js(value) + ");";
			// The index counts the inserted blank item. For example, "b" in a list with a blank
			// item gives 1 + 1 = 2, and an unknown name gives -1 + 1 = 0, which is the blank item.
			var index = choice.Options.FindIndex(o => o.Name == value) + (choice is DropDownList && ((DropDownList)choice).InsertBlankItem ? 1 : 0);
			if (choice is DropDownList) return "set('" + id + "', 'selectedIndex', " + index + ");";
			// Each option gets its own element, with the option's index in the id for a checkbox
			// list and its name for a radio list. It is checked when the ';'-separated value
			// contains its name, and it shares the field id as name so getElementsByName finds the
			// group.
			return string.Concat(choice.Options.Select((o, i) => string.Format("set('{0}-{1}', 'checked', {2}); set('{0}-{1}', 'name', '{0}');", id,
				choice is CheckBoxList ? i.ToString() : o.Name, value.Split(';').Contains(o.Name).ToString().ToLower())));
		}

		[Fact]
		public void EachOperatorOnEachFieldTypeHoldsAlikeInTheBrowserAndOnTheServerInAllAndAnyMode()
		{
			Func<FieldOptionCollection> ab = () => new FieldOptionCollection { new FieldOption { Name = "a" }, new FieldOption { Name = "b" } };
			var fields = new InputField[] { new NumberBox(), new TextBox(), new RadioButtonList { Options = ab() }, new CheckBoxList { Options = ab() },
				new DropDownList { Options = ab(), InsertBlankItem = true }, new DropDownList { Options = ab() } };
			// Each field gets one letter of NTRKDE as its id: number, text, radio list, checkbox
			// list, dropdown with a blank item and dropdown without one.
			for (var i = 0; i < fields.Length; i++) Add(fields[i], "NTRKDE".Substring(i, 1));
			// field | operator | condition value | the field's value ('_' a blank) | holds
			var cases = @"N|Equals|5|5|1 N|Equals|5|6|0 N|NotEquals|5|6|1 N|NotEquals|5|5|0 N|HasValue||3|1 N|HasValue||_|0 N|HasNoValue|||1 N|HasNoValue||3|0
				N|LessThan|5|4|1 N|LessThan|5|5|0 N|GreaterThan|5|6|1 N|GreaterThan|5|5|0 N|NotGreaterThan|5|5|1 N|NotGreaterThan|5|6|0 N|NotLessThan|5|5|1
				N|NotLessThan|5|4|0 N|DoesMatchRegex|^\d+$|12|1 N|DoesNotMatchRegex|^\d+$|12|0 T|Equals|ja|ja|1 T|Equals|ja|Ja|0 T|NotEquals|ja|nei|1 T|HasValue||x|1
				T|HasNoValue||_|1 T|Contains|lag|Idrettslaget|1 T|Contains|lag|klubb|0 T|NotContains|lag|klubb|1 T|StartsWith|Id|Idrett|1 T|NotStartsWith|Id|Idrett|0
				T|EndsWith|band|Fjellband|1 T|EndsWith|band|bandet|0 T|NotEndsWith|band|bandet|1 T|DoesMatchRegex|^[A-Z]|Oslo|1 T|DoesNotMatchRegex|^[A-Z]|oslo|1
				R|Equals|b|b|1 R|Equals|b|a|0 R|NotEquals|b|a|1 R|NotEquals|b|b|0 R|HasValue||a|1 R|HasValue|||0 R|HasNoValue|||1 R|HasNoValue||b|0
				K|Equals|b|a;b|1 K|Equals|b|a|0 K|NotEquals|b|a|1 K|HasValue||b|1 K|HasValue|||0 K|HasNoValue|||1 K|HasNoValue||a|0 D|Equals|b|b|1 D|Equals|b|a|0
				D|NotEquals|b||1 D|HasValue||a|1 D|HasValue|||0 D|HasNoValue|||1 D|HasNoValue||b|0 E|HasValue||a|1 E|HasNoValue||a|0"
				.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).SelectMany(c => new[] { c + "|All", c + "|Any" }).Select(c => c.Split('|')).ToArray();
			var outputs = new List<Field>();
			foreach (var c in cases)
			{
				var field = fields["NTRKDE".IndexOf(c[0])];
				var choice = field as MultipleChoiceControl;
				outputs.Add(Add(new TextBox(), "O" + outputs.Count));
				// For choice fields the condition value is the option object with that name; for
				// the others it is the raw string.
				Shows(outputs.Last(), c[5] == "All", field, (LogicalOperator)Enum.Parse(typeof(LogicalOperator), c[1]), choice != null ? choice.Options.GetWithName(c[2]) : (object)c[2]);
			}

			var browser = Node(string.Concat(outputs.Select(o => Render(new ConditionScriptComponent(), "outputField", o))),
				cases.Select((c, i) => Dom(page.Fields["NTRKDE".IndexOf(c[0])], c[3].Replace("_", " ")) + "return condition_O" + i + "() + ',' + show('O" + i + "_outer');"));
			var wrong = new List<string>();
			for (var i = 0; i < cases.Length; i++)
			{
				((InputField)page.Fields["NTRKDE".IndexOf(cases[i][0])]).SetStringValue(cases[i][3].Replace("_", " "), model);
				var server = outputs[i].VisibleConditions.Evaluate(model, null);
				// A hold must show as true,inline in the browser and as true on the server; a miss
				// as false,none and false.
				if (browser[i] != (cases[i][4] == "1" ? "true,inline" : "false,none") || server != (cases[i][4] == "1"))
					wrong.Add(string.Join("|", cases[i]) + ": browser " + browser[i] + ", server " + server);
			}
			Assert.Empty(wrong);
		}

		[Fact]
		public void InAnyModeAHiddenConditionFieldFailsOnlyItsOwnConditionAndTextValuesMayHoldQuotes()
		{
			var hidden = Add(new TextBox(), "H");
			var text = Add(new TextBox(), "T");
			var output = Add(new TextBox(), "O");
			// Any mode: the output shows if the hidden field has a value or if the text equals a
			// value with an apostrophe.
			Shows(output, false, hidden, LogicalOperator.HasValue);
			output.VisibleConditions.Add(new Condition { ConditionField = text, LogicalOperator = LogicalOperator.Equals, ConditionValue = "Ola's" });

			// H has a value but its outer element is hidden, so its condition must fail as if it
			// were empty.
			var hide = "set('H', 'value', 'x'); el('H_outer').style.display = 'none';";
			// With the matching text the output shows, and without it the output is hidden; so the
			// hidden field failed only its own condition, and the quote in the value did not break
			// the script.
			Assert.Equal(new[] { "true,inline", "false,none" }, Node(Render(new ConditionScriptComponent(), "outputField", output), new[] {
				hide + Dom(text, "Ola's") + "return condition_O() + ',' + show('O_outer');",
				hide + Dom(text, "Ola") + "return condition_O() + ',' + show('O_outer');" }));
		}

		[Fact]
		public void CalculationsRoundByPrecisionAndCountDaysAsTheServerDoes()
		{
			// X has a non-numeric value in the model and belongs to a different section, like a
			// field of an earlier page.
			model.SetValue("X", null, "abc");
			var earlier = new NumberBox { OuterGuid = "X", Parent = new Section() };
			var fields = new InputField[] { Add(new NumberBox(), "A"), Add(new NumberBox(), "B"), Add(new DateBox(), "D"), Add(new DateBox(), "E") };
			// units (X: a field of an earlier page without a number, delayed) | precision | absolute | A or D | B or E | result
			var cases = new[] { "A + B|2|0|2,125|1|3,13", "A + B|0|0|2,5|0|3", "A - B|0|0|-2|0,5|-2", "A + B|1|1|-0,25|-1|1,3", "A + B * A|0|0|2|3|8",
				"A / B|3|0|2|3|0,667", "E - D|0|0|28.02.2024|01.03.2024|2", "X A|2|0|1|2|" }.Select(c => c.Split('|')).ToList();
			var units = new Dictionary<string, Func<CalculationUnit>> { { "+", () => new AdditionOperator() }, { "-", () => new SubtractionOperator() },
				{ "*", () => new MultiplicationOperator() }, { "/", () => new DivisionOperator() } };
			// Only the X A case is delayed, and each calculation writes to its own output O0, O1
			// and so on.
			var calculations = cases.Select((c, i) => Add(new Calculation { Precision = int.Parse(c[1]), Absolute = c[2] == "1", DelayCalculation = c[0] == "X A",
				OutputFields = { Add(new TextBox(), "O" + i) } }, "C" + i)).ToList();
			for (var i = 0; i < cases.Count; i++)
				if (cases[i][0] == "X A") calculations[i].SourceFields.AddRange(new[] { earlier, fields[0] });
				else calculations[i].CalculationUnits.AddRange(cases[i][0].Split(' ').Select(u => units.ContainsKey(u) ? units[u]() : new Number(fields["ABDE".IndexOf(u)])));

			var browser = Node(string.Concat(calculations.Select(c => Render(new CalculationScriptComponent(), "field", c))), cases.Select((c, i) =>
				Dom(fields[c[0][0] == 'E' ? 2 : 0], c[3]) + Dom(fields[c[0][0] == 'E' ? 3 : 1], c[4]) + "set('O" + i + "', 'value', 'x'); calculate_C" + i + "(); return els.O" + i + ".value;"));
			for (var i = 0; i < cases.Count; i++)
			{
				fields[cases[i][0][0] == 'E' ? 2 : 0].SetStringValue(cases[i][3], model);
				fields[cases[i][0][0] == 'E' ? 3 : 1].SetStringValue(cases[i][4], model);
				calculations[i].Execute(null, model);
				// Browser and server results are joined in one assertion, so a failure shows both
				// next to the expected result.
				Assert.Equal(cases[i][5] + "|" + cases[i][5], browser[i] + "|" + model.GetValue("O" + i, null));
			}
		}

		[Fact]
		public void ConditionsAndCalculationsInPanelAndGridRowsReadTheirOwnRow()
		{
			// Panel rows P_1, P_2: PN shows when PV has a value (All), PO when PN is over 5; PS = PN + PM.
			var panel = Add(new Panel { MinRows = 2, MaxRows = 3 }, "P");
			var pv = Add(new TextBox(), "PV", panel);
			var pn = Add(new NumberBox(), "PN", panel);
			var po = Add(new TextBox(), "PO", panel);
			var sum = Add(new Calculation { CalculationUnits = { new Number(pn), new AdditionOperator(), new Number(Add(new NumberBox(), "PM", panel)) } }, "PC", panel);
			sum.OutputFields.Add(Add(new TextBox(), "PS", panel));
			Shows(pn, true, pv, LogicalOperator.HasValue);
			Shows(po, false, pn, LogicalOperator.GreaterThan, "5");
			// Grid rows G_1, G_2: GM shows when GB is over 5; GS under GB sums it.
			var grid = Add(new DataGrid { MinRows = 2, MaxRows = 4, FooterRow = new FooterRow() }, "G");
			var gb = new RowColumn { Field = new NumberBox { OuterGuid = "GB", Parent = page, ParentGrid = grid } };
			var gm = new TextBox { OuterGuid = "GM", Parent = page, ParentGrid = grid };
			grid.RowTemplate.RowColumns.AddRange(new[] { gb, new RowColumn { Field = gm } });
			grid.FooterRow.FooterColumns.Add(new FooterColumn { RowColumn = gb, Field = new TextBox { OuterGuid = "GS", Parent = page, ParentGrid = grid } });
			Shows(gm, false, gb.Field, LogicalOperator.GreaterThan, "5");

			// The outputs start empty so the calculations' results can be read from them.
			var dom = "set('GS', 'value', ''); set('P_1_PS', 'value', ''); set('P_2_PS', 'value', '');";
			foreach (var v in "P_1_PV=x P_1_PN=10 P_1_PM=1 P_2_PV= P_2_PN=10 P_2_PM=1 G_1_GB=7 G_2_GB=2,5".Split(' ').Select(v => v.Split('=')))
			{
				// "P_1_PV" splits into the field id after the first four characters and the row
				// "P_1" before them; the browser uses the full key as element id.
				model.SetValue(v[0].Substring(4), new FieldIdentificator(v[0].Substring(0, 3)), v[1]);
				dom += "set('" + v[0] + "', 'value', '" + v[1] + "');";
			}
			// The grid's footer sum comes from the updated calculation component, rendered once
			// for the whole grid.
			var scripts = Render(new UpdatedCalculationScriptComponent(), "grid", grid);
			foreach (var n in new[] { "1", "2" })
				scripts += Render(new ConditionScriptComponent(), "outputField", pn, "outputFieldPanelRowContainer", new FieldIdentificator("P_" + n))
					+ Render(new ConditionScriptComponent(), "outputField", po, "outputFieldPanelRowContainer", new FieldIdentificator("P_" + n))
					+ Render(new CalculationScriptComponent(), "field", sum, "panelRowContainer", new FieldIdentificator("P_" + n))
					+ Render(new ConditionScriptComponent(), "outputField", gm, "outputFieldDatagridRowContainer", new FieldIdentificator("G_" + n));

			// PN is hidden in row 2 because PV is empty, so its value of 10 does not count: PO
			// stays hidden there and the sum is 0 + 1 = 1, against 11 in row 1. The grid sum is 7
			// + 2,5 = 9,5, and GM shows only in row 1, where 7 is over 5.
			Assert.Equal("inline|none|11|1|9,5|inline|none", Node(scripts, new[] { dom + "condition_P_1_PN(); condition_P_2_PN(); condition_P_1_PO(); condition_P_2_PO();"
				+ "calculate_P_1_PC(); calculate_P_2_PC(); calculate_G_GS(); condition_G_1_GM(); condition_G_2_GM(); return [show('P_1_PO_outer'), show('P_2_PO_outer'),"
				+ "els.P_1_PS.value, els.P_2_PS.value, els.GS.value, show('G_1_GM_outer'), show('G_2_GM_outer')].join('|');" })[0]);
			// The server-side model has the same footer sum as the browser.
			Assert.Equal("9,5", model.GetValue("GS", null));
		}

		/// <summary>
		/// Only the writer and the two dictionaries are used; the sections and views a component
		/// might ask for do nothing here, and HasSection always answers false.
		/// </summary>
		internal sealed class Context : IViewComponentContext
		{
			public TextWriter Writer { get; } = new StringWriter();
			public IDictionary ContextVars { get; } = new Hashtable();
			public IDictionary ComponentParameters { get; } = new Hashtable();
			public string ViewToRender { get; set; }
			public bool HasSection(string name) => false;
			public void RenderSection(string name) { }
			public void RenderBody() { }
			public void RenderView(string name, TextWriter writer) { }
		}
	}
}
