/*
 * Renders one section of a form as HTML through view templates, placing its fields in absolute,
 * basic (sorted) or table layout. When the type is loaded, a scan maps each Field type to its
 * UI-tagged properties and to the nearest template file on disk. Render first fills empty inputs
 * from the query string, reruns executables whose inputs changed and runs calculations. It then
 * lays out the fields and hands each one to RenderField, which fills a scoped property bag and
 * picks templates. Render also resets the per-thread tab counter and page-condition executable
 * that RenderField reads, and it chooses which element gets focus.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Compilation;
using Brevity;
using Castle.MonoRail.Framework;
using eDocument.Controls;
using eDocument.Controls.Validators;
using eDocument.Core.Model;
using eDocument.DOM;
using eDocument.Viewer.Model.Context;
using Garnoto.Common;
using Garnoto.Controllers;
using Garnoto.Exceptions;
using log4net;
using Logira.Model;
using Logira.Serializable;

#endregion

namespace Garnoto.Components
{
	/// <summary>
	/// PageComponent is the component responsible for rendering Page's (sections) and Fields.
	/// 
	/// A Page rendered by this component has 3 layout options: Basic, Absolute and Table.
	/// Using Absolute layout, elements are rendered absolute positioned within the page container.
	/// No content are affected by the position of other elements within the page.
	/// Using Basic layout, elements are rendered in order. The x-position element are ignored.
	/// Using Table layout, the elements are rendered in a table layout structure.
	/// The x- and y-positions are both used to create a logical structure for the elements.
	/// </summary>
	[ViewComponentDetails("Page")]
	public class PageComponent : ViewerComponent
	{
		/// <summary>
		/// Pairs a Field property tagged with UiAttribute with that attribute, so RenderField can
		/// copy the property's value into the view bag under the chosen key.
		/// </summary>
		private class UiProperty
		{
			public PropertyInfo PropertyInfo;
			public UiAttribute UiAttribute;

			public string Name
			{
				// The bag key is the attribute's alias when one is set, otherwise the property's
				// own name.
				get { return UiAttribute.Alias ?? PropertyInfo.Name; }
			}

			public string Value(object field)
			{
				// Reads the property from the given field by reflection; Convert.ToString turns a
				// null value into an empty string.
				return Convert.ToString(PropertyInfo.GetValue(field, null));
			}
		}

		#region Static

		/// <summary>
		/// One per thread, so each render has its own: Render resets it and RenderField reads it.
		/// </summary>
		[ThreadStatic]
		static IExecutable lastPageConditionExecutable;

		private static readonly ILog Log = LogManager.GetLogger(typeof (PageComponent).FullName);
		/// <summary>
		/// Per Field type, the public instance properties tagged with UiAttribute. InitProperties
		/// fills it once, and every RenderField call reads it.
		/// </summary>
		private static Dictionary<Type, List<UiProperty>> _properties;
		/// <summary>
		/// Per Field type, the name of the template file used to draw it. A type with no template
		/// anywhere up its base chain has no entry.
		/// </summary>
		private static Dictionary<Type, string> _views;

		static PageComponent()
		{
			// Runs the assembly scan once per app domain, before any render can look up properties
			// or views.
			InitProperties();
		}

		/// <summary>
		/// A coordinate with a tolerance of 5 on either side, which Table uses to treat nearby
		/// positions as one row or column. CompareTo orders by the exact value, while Equals (used
		/// by List.Contains and IndexOf) matches any two values at most 10 apart.
		/// </summary>
		internal class Range : IEquatable<Range>, IComparable<Range>
		{
			private readonly int _exact;
			private readonly int _max;
			private readonly int _min;

			public Range(int exact)
			{
				_exact = exact;
				_min = _exact - 5;
				_max = _exact + 5;
			}

			public int CompareTo(Range other)
			{
				return _exact.CompareTo(other._exact);
			}

			public bool Equals(Range other)
			{
				// Checks whether the two [exact-5, exact+5] windows overlap, whichever side is
				// lower. Example: 100 and 110 give 105 >= 105, so they are equal; 100 and 111 give
				// 105 >= 106, so they are not.
				return _exact < other._exact ? _max >= other._min : _min <= other._max;
			}

			/// <summary>
			/// Lets Table pass raw int positions to Contains, Add and IndexOf.
			/// </summary>
			public static implicit operator Range(int value)
			{
				return new Range(value);
			}

			public override string ToString()
			{
				return string.Format("[{0},{1}] ({2})", _min, _max, _exact);
			}
		}

		#endregion // Static

		#region Instance

		/// <summary>
		/// One per thread, so each render counts its own: Render resets it to 0 and each RenderField
		/// increments it.
		/// </summary>
		[field: ThreadStatic]
		internal static int HighestTabIndex { get; set; }

		/// <summary>
		/// Initialize UI-properties based on the UiAttribute.
		/// Also resolve the name of the 'type' each Field-type should be represented as.
		/// </summary>
		private static void InitProperties()
		{
			// Guards against a second scan; the static constructor is the only caller shown.
			if (_properties != null) return;

			_properties = new Dictionary<Type, List<UiProperty>>();
			_views = new Dictionary<Type, string>();

			// Only assemblies the web build references are scanned, so Field types anywhere else
			// get no properties and no view.
			var assemblies = BuildManager.GetReferencedAssemblies().Cast<Assembly>();

			foreach (Assembly assembly in assemblies)
			{
				try
				{
					Log.DebugFormat("Searching assembly {0}", assembly.FullName);

					Type[] types = assembly.GetTypes();

					foreach (Type type in types)
					{
						// Every type assignable to Field in these assemblies gets an entry, even
						// when none of its properties is tagged, so the lookup in RenderField
						// finds an empty list instead of failing.
						if (!typeof(Field).IsAssignableFrom(type)) continue;

						_properties[type] = new List<UiProperty>();

						foreach (PropertyInfo propertyInfo in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
						{
							// Inherited attributes count, and only the first UiAttribute found on
							// a property is kept.
							var attrs = propertyInfo.GetCustomAttributes(typeof (UiAttribute), true);
							if (attrs.Length == 0) continue;

							_properties[type].Add(new UiProperty { PropertyInfo = propertyInfo, UiAttribute = (UiAttribute)attrs[0] });
							Log.DebugFormat("\t\t{0}", propertyInfo.Name);
						}

						// search for view
						var current = type;
						// Walks from the type up its base chain until a template file named after
						// the current type exists. The loop ends either with current naming that
						// template or at a type with no base. Example: if only the base type has a
						// .vm file, the derived type maps to the base's name.
						bool found = false;
						do
						{
							if (ViewExists(current.Name))
								found = true;
							else
							{
								if (current.BaseType == null) break;
								current = current.BaseType;
							}
						}
						while (!found);

						if (found)
						{
							_views[type] = current.Name;
							Log.InfoFormat("\tFound view for {0}", type);
						}
						else if (type.IsAbstract)
							Log.InfoFormat("\t{0} - {1}", type, "no view found for abstract type (which is ok)");
						else
							Log.InfoFormat("\t{0} - {1}", type, "no view found for type");
					}
				}
				catch (ReflectionTypeLoadException exp)
				{
					// GetTypes failed for this assembly, so none of its types are registered. The
					// loader messages are gathered into the log entry, and the scan goes on with
					// the next assembly.
					var sb = new StringBuilder(string.Format("Failed to GetTypes() from assembly {0}", assembly.FullName));

					if (exp.LoaderExceptions != null)
					{
						foreach (Exception loaderException in exp.LoaderExceptions) sb.AppendLine("* " + loaderException.Message);
					}

					RescueController.LogMessage(sb.ToString(), exp);
				}
				catch (Exception exp)
				{
					// Any other failure is reported through RescueController and the scan also
					// continues, keeping whatever this assembly registered before the failure.
					RescueController.CreateJiraIssue(new KomException("err22", exp, assembly.FullName));
				}
			}
		}

		/// <summary>
		/// Render the page component.
		/// </summary>
		public override void Render()
		{
			// The component writes its output through the RenderView calls below, so the default
			// view is cancelled.
			CancelView();

			// Tab indexes count from 0 again for each render
			HighestTabIndex = 0;

			// For the focus target, the first validation error whose field can take focus wins;
			// otherwise the layout code below picks one.
			IFocusable setFocus = null;

			if (ViewerContext.HasValidationErrors())
			{
				foreach (ValidateResult result in ViewerContext.ValidationErrors)
				{
					var focusable = result.Field as IFocusable;
					if (focusable != null)
					{
						setFocus = focusable;
						break;
					}
				}
			}

			// Before anything else is rendered, set the values of the questions that have 'RetrieveValueFromQueryStringParameter' property set.
			foreach (Field field in ViewerContext.Iterator.CurrentSection.Fields)
			{
				var input = field as IInput;
				if (input != null)
				{
					// Only empty inputs are filled, so a value already in the model is not
					// overwritten by the query string.
					if (!string.IsNullOrEmpty(field.RetrieveValueFromQueryStringParameter) && input.IsEmpty(ViewerContext.CoreModel))
					{
						var fromQueryString = Request.QueryString[field.RetrieveValueFromQueryStringParameter];
						if (!string.IsNullOrEmpty(fromQueryString))
						{
							// Multiple-choice fields are set by option. The code tries first an
							// option resolved by the subscription values, then an option with that
							// name; failing both, the raw value is stored through SetStringValue
							// in the "[v]~[v]" pattern.
							var multipleChoiceField = field as MultipleChoiceControl;
							if (multipleChoiceField == null)
								input.SetStringValue(fromQueryString, ViewerContext.CoreModel);
							else
							{
								IFieldOption setOption = null;
								if (ViewerContext.ExecutionContext.Subscription != null && ViewerContext.ExecutionContext.Subscription.Values != null)
									setOption = ViewerContext.ExecutionContext.Subscription.Values.GetOption(multipleChoiceField, fromQueryString);
								
								if (setOption != null)
									multipleChoiceField.SetSelected(setOption, ViewerContext.CoreModel);
								else
								{
									setOption = multipleChoiceField.Options.GetWithName(fromQueryString);
									if (setOption != null)
										multipleChoiceField.SetSelected(setOption, ViewerContext.CoreModel);
									else
										multipleChoiceField.SetStringValue("[{0}]~[{0}]".FormatWith(fromQueryString), ViewerContext.CoreModel);
								}
							}
						}
					}
				}
			}

			// Cleared before the scan, so a value from an earlier render on this thread cannot
			// carry into this one.
			lastPageConditionExecutable = null;
			foreach(Field field in ViewerContext.Iterator.CurrentSection.Fields)
			{
				var executable = field as IExecutable;

				// The executable's own string value holds the signature of the inputs it last ran
				// with; it runs again below when that differs from the current inputs.
				if(executable != null && ViewerContext.ExecutionContext != null)
				{
					var prefillIntegration = executable as IPrefillIntegration;
					// The execution context takes the viewer's security level before any prefill
					// or executable runs against it.
					ViewerContext.ExecutionContext.SecurityLevel = ViewerContext.SecurityLevel;

					if(prefillIntegration != null)					
					{
						// Prefill integrations are initialised and rendered here with no
						// container, on every render.
						InitRenderWrapper(prefillIntegration, ViewerContext.ExecutionContext, ViewerContext.CoreModel, null);
					}

					if(executable.Output != null)
					{
						// Records the executable whose outputs include a page-condition input.
						// With several, the last one in field order is kept, and RenderField marks
						// that one with PageConditionIsSet.
						foreach(var outputField in executable.Output)
						{
							var inputField = outputField as InputField;

							if (inputField == null) continue;

							if(inputField.IsPageConditionInput)
							{
								lastPageConditionExecutable = executable;
								break;
							}
						}
					}

					if (executable.Input != null && executable.Input.Any())
					{
						// Builds the input signature from the non-empty input values joined by
						// '|'. Example: inputs "a", empty and "b" give "a|b" once the trailing
						// pipe is removed below.
						var inputValues = new StringBuilder();

						foreach (var inputField in executable.Input)
						{
							if (inputField == null) continue;

							var inputData = inputField.GetStringValue(ViewerContext.CoreModel);

							if (!string.IsNullOrEmpty(inputData))
							{
								inputValues.Append(inputData);
								inputValues.Append("|");
							}
						}

						string inputSignature = inputValues.ToString();

						if (inputSignature.EndsWith("|"))
							inputSignature = inputSignature.Remove(inputSignature.Length - 1);

						// The signature stored by the last run. Null counts as empty, so a first
						// run happens as soon as any input has a value, and never while all inputs
						// are empty.
						string outputSignature = executable.GetStringValue(ViewerContext.CoreModel) ?? string.Empty;

						if (outputSignature != inputSignature || executable.Input == null) // execute missing values
						{
							// Executes, then stores the signature so that later renders skip
							// execution until an input changes. Executables with no inputs are
							// never run here.
							executable.Execute(ViewerContext.ExecutionContext, ViewerContext.CoreModel);
							executable.SetStringValue(inputSignature, ViewerContext.CoreModel);
						}
					}
				}

				var calculation = field as eDocument.Controls.Calculation.Calculation;

				if(calculation != null && ViewerContext.ExecutionContext != null)
				{
					// Calculations run on every render, with no signature check.
					calculation.Execute(ViewerContext.ExecutionContext, ViewerContext.CoreModel);
				}

				var datagrid = field as DataGrid;

				// Grid calculations run once per row; see ExecuteDatagridCalculations.
				if (datagrid != null && ViewerContext.ExecutionContext != null) ExecuteDatagridCalculations(datagrid);
			}

			// force table layout?
			if (ViewerContext.Iterator.CurrentSection.Layout == Layout.table)
			{
				// The scoped bag limits the table values to this view: on dispose it removes them and
				// restores the earlier values.
				using (var bag = new ScopedPropertyBag(PropertyBag))
				{
					// populate the list of fields in a table
					IFocusable tableFocus;
					// Table groups the fields into rows and columns by position; see the Table
					// class.
					var table = new Table(ViewerContext.Iterator.CurrentSection, ViewerContext.CoreModel, out tableFocus);
					// Table also picks the first focusable field, the focus when no validation
					// error chose one.
					setFocus = setFocus ?? tableFocus;
					bag.Set("rows", table.Rows);
					bag.Set("TablePaddingLeft", table.LeftPadding);

					RenderView("/Components/Page/Table.vm", Context.Writer);
				}
			}
			else
			{
				// sort by position
				if (ViewerContext.Iterator.CurrentSection.Layout == Layout.basic)
					ViewerContext.Iterator.CurrentSection.Fields.Sort();

				// Absolute and basic layouts render each field in turn, in the section's field
				// order, which basic layout has just sorted.
				foreach (Field field in ViewerContext.Iterator.CurrentSection.Fields)
				{
					// Views render through this component's writer; the lambda is how the static
					// RenderField reaches it.
					RenderField(field, null, PropertyBag, ViewerContext, viewName => RenderView(viewName, Context.Writer));

					// Once a focus target exists, the checks below are skipped. Until then the
					// first visible field that is not a disabled TextBox is taken; a non-focusable
					// field yields null, so the search carries on to the next field.
					if (setFocus != null) continue;

					var textbox = field as TextBox;
					if (textbox != null && !textbox.Enabled)
					{
						continue;
					}

					if (!field.EvaluateVisible(ViewerContext.CoreModel, null, true))
						continue;

					setFocus = field as IFocusable;
				}
			}

			// look for focusable field from error or first field marked as focusable
			if (setFocus != null)
			{
				string focusId = GetFocusId(setFocus);
				// When the first validation error sits inside a container, the focus id is
				// prefixed with that container's guid, in the same "container_field" form
				// RenderField uses for contained field ids.
				if (ViewerContext.HasValidationErrors() && ViewerContext.ValidationErrors[0].Container != null)
					Set("focusid", string.Format("{0}_{1}",
					                             ViewerContext.ValidationErrors[0].Container.OuterGuid,
					                             focusId), true);
				else
					Set("focusid", focusId, true);
			}

			// Buttons after the fields continue the tab order. Example: three tab-indexed inputs
			// get 1 to 3, so the next button gets 4 and the usage link 5.
			Set("NextButtonTabIndex", HighestTabIndex + 1);
			Set("AboutUsageTabIndex", HighestTabIndex + 2);
		}

		private void ExecuteDatagridCalculations(DataGrid datagrid)
		{
			if (datagrid == null) return;

			// Runs each calculation column once per row instance, identified by the row's id, so
			// each row computes its own values.
			var datagridRows = datagrid.GetRowInstances(ViewerContext.CoreModel);
			if (datagridRows != null)
			{
				foreach (var datagridRow in datagridRows)
				{
					foreach (RowColumn fieldColumn in datagrid.RowTemplate.RowColumns)
					{
						if (fieldColumn == null || fieldColumn.Field == null) continue;

						eDocument.Controls.Calculation.Calculation calculation = fieldColumn.Field as eDocument.Controls.Calculation.Calculation;

						if (calculation != null)
							calculation.Execute(ViewerContext.ExecutionContext, ViewerContext.CoreModel, new FieldIdentificator(datagridRow.RowInstanceID));
					}
				}
			}
		}

		private string GetFocusId(IFocusable setFocus)
		{
			// Builds the DOM id to focus, starting from the field's outer guid.
			string result = setFocus.OuterGuid;

			var checkBoxList = setFocus as CheckBoxList;
			// A check box list focuses its first box with the suffix "-0". A radio list focuses
			// its first option by name and keeps the bare guid when it has no options.
			if (checkBoxList != null)
				result = setFocus.OuterGuid + "-0";

			var radioButtonList = setFocus as RadioButtonList;
			if (radioButtonList != null)
				if (radioButtonList.Options != null && radioButtonList.Options.Count > 0)
					result = setFocus.OuterGuid + "-" + radioButtonList.Options[0].Name;

			var dataGrid = setFocus as DataGrid;
			if (dataGrid != null)
			{
				// An empty grid keeps its own guid. Otherwise only the first row is used: the id
				// of the first visible input column, found recursively, is prefixed with the row
				// guid, giving "rowGuid_fieldGuid".
				if (dataGrid.GetRowInstanceCount(ViewerContext.CoreModel) == 0) return result;

				RowInstance[] rows = dataGrid.GetRowInstances(ViewerContext.CoreModel);
				for (int index = 0; index < rows.Length; index++)
				{
					RowInstance row = rows[index];

					foreach (RowColumn rowColumn in dataGrid.RowTemplate.RowColumns)
					{
						if (rowColumn == null || rowColumn.Field == null || !rowColumn.Field.EvaluateVisible(ViewerContext.CoreModel, null, true)) continue;

						InputField inputField = rowColumn.Field as InputField;
						if (inputField != null && inputField.EvaluateVisible(ViewerContext.CoreModel, null, true))
						{
							result = GetFocusId(inputField);
							result = string.Format("{0}_{1}", row.OuterGuid, result);
							break;
						}
					}

					break;
				}
			}

			var panel = setFocus as Panel;
			if (panel != null)
			{
				// Panels follow the same rule: only the first panel row, the first visible
				// focusable field, prefixed with that row's guid.
				if (panel.GetPanelRowInstanceCount(ViewerContext.CoreModel) == 0) return result;

				PanelRowInstance[] rows = panel.GetPanelRowInstances(ViewerContext.CoreModel);
				for (int index = 0; index < rows.Length; index++)
				{
					PanelRowInstance row = rows[index];

					foreach (Field field in panel.GetFields())
					{
						if (field == null || !field.EvaluateVisible(ViewerContext.CoreModel, null, true)) continue;

						var focusable = field as IFocusable;
						if (focusable != null)
						{
							result = GetFocusId(focusable);
							result = string.Format("{0}_{1}", row.OuterGuid, result);
							break;
						}
					}

					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Renders one field through the render callback with a scoped bag, so every key set here
		/// is removed again when the field is done. A non-null container prefixes the ids and
		/// narrows the error and value lookups. The field's runtime type must have an entry from
		/// InitProperties, or the dictionary lookup below throws.
		/// </summary>
		public static void RenderField(Field field, IFieldIdentificator container, IDictionary propertyBag, ViewerContext viewerContext, Action<string> render)
		{
			if (field == null) throw new ArgumentNullException("field");
			if (propertyBag == null) throw new ArgumentNullException("propertyBag");
			if (viewerContext == null) throw new ArgumentNullException("viewerContext");
			if (render == null) throw new ArgumentNullException("render");

			// Read from the outer bag before scoping and used to pick a device-specific template.
			var deviceName = propertyBag["DeviceName"] as string;

			using (var bag = new ScopedPropertyBag(propertyBag))
			{
				// Tab indexes are assigned in render order, so the order of RenderField calls
				// decides the tab order.
				UpdateTabIndex(field);

				bag.Set("field", field);
				bag.Set("fieldTypeName", field.GetType().Name);
				bag.Set("EvaluateVisible", field.EvaluateVisible(viewerContext.CoreModel, container, true));

				bool relativePositioning = viewerContext.Iterator.CurrentSection.Layout == Layout.table || viewerContext.Iterator.CurrentSection.Layout == Layout.basic;
				// Table and basic layouts draw fields in flow, so the field is told not to use its
				// absolute position.
				if (relativePositioning) field.UseRelativePositioning = true;
				
				// Line breaks in the caption become HTML breaks.
				if (field.Caption != null) bag.Set("htmlText", field.Caption.Replace(Environment.NewLine, "<br />"));

				if(field.VisibleConditions != null && field.VisibleConditions.Count > 0)
				{
					render("/Components/Page/ConditionScript");
				}

				var inputField = field as InputField;
				if (inputField != null)
				{
					var onClickScript = new StringBuilder();
					IFieldIdentificator onClickContainer = null;
					// The click script gets the container only when the field is in a panel that
					// allows more than one row, or is in no panel but has a container. For a field
					// in a single-row panel it is built without one.
					if (inputField.ParentPanel != null && inputField.ParentPanel.MaxRows > 1)
						onClickContainer = container;
					else if(inputField.ParentPanel == null && container != null)
						onClickContainer = container;

					inputField.GetOnClickValue(onClickScript, onClickContainer);
					// A non-empty script is followed by the container height update and, when the
					// bag holds an iframe URL, by a call that passes that URL.
					if (!string.IsNullOrEmpty(onClickScript.ToString()))
						onClickScript.Append("setSkjemaContainerHeight();");

					if (!string.IsNullOrEmpty(onClickScript.ToString()) && propertyBag["iframeurl"] != null)
					{
						var iframeUrl = propertyBag["iframeurl"].ToString();
						var urlStr = HttpUtility.UrlDecode(iframeUrl);
						// The decoded URL is placed inside a single-quoted script string, so a
						// quote in it stops the render with an exception.
						if (urlStr.Contains("'") || urlStr.Contains("\""))
							throw new Exception("Invalid 'iframeurl'");
						onClickScript.Append("iframeResizePipe('" + urlStr + "');");
					}

					bag.Set("conditionOnClick", onClickScript.ToString());
				}

				if(inputField != null && inputField.Calculations(viewerContext.CoreModel).Count > 0)
				{
					// Builds one JavaScript call per calculation that this field feeds, collected
					// in calculationFunctionList.
					string calculationCodeField = string.Empty;
					DataGrid calculationGrid = null;
					if (propertyBag["grid"] != null)
						calculationGrid = propertyBag["grid"] as DataGrid;

					
					var functionStmts = new List<string>();
					foreach (var calculation in inputField.Calculations(viewerContext.CoreModel))
					{
						var calcOutput = calculation.Output.FirstOrDefault();

						// A calculation without output ends the list, and later calculations get
						// no call.
						if (calcOutput == null)
							break;

						FooterRow footerRow = null;
						if (calculationGrid != null && calculationGrid.FooterRow != null)
							footerRow = calculationGrid.FooterRow;
						// When the output is a footer column of the grid in the bag, the function
						// is named after the grid guid and output guid, as in
						// calculate_grid_output();.
						if (footerRow != null && footerRow.FooterColumns != null && footerRow.FooterColumns.Count > 0)
						{
							foreach (var column in footerRow.FooterColumns)
							{
								if (column == null || column.Field == null) continue;
								if (column.Field == calcOutput)
									calculationCodeField = calculationGrid.OuterGuid + "_" + calcOutput.OuterGuid;
							}
						}

						var sbFunction = new StringBuilder();
						sbFunction.Append("calculate_");
						// Without a footer match the name is the calculation guid, prefixed with
						// the container guid unless the calculation sits in no panel while this
						// field sits in one. Example: container c and calculation k give
						// calculate_c_k();.
						if (!string.IsNullOrEmpty(calculationCodeField))
							sbFunction.Append(calculationCodeField);
						else
						{
							//fields on grid need container-prefix, fields on page or panel does not, if calculation is 'PropogateToParent'
							if (calculation.ParentPanel == null && field.ParentPanel != null && container != null)
							{}
							else if (container != null)
								sbFunction.Append(container.OuterGuid+ "_");
							
							sbFunction.Append(calculation.OuterGuid);
						}
						sbFunction.Append("();");

						functionStmts.Add(sbFunction.ToString());
					}
					bag.Set("calculationFunctionList", functionStmts);
				}

				Type fieldType = field.GetType();
				Log.DebugFormat("FieldType: {0}", fieldType);

				// Copies each UI-tagged property into the bag. Booleans are set only when true, so
				// false leaves the key unset; empty strings become null; other types go in as the
				// raw value.
				foreach (UiProperty uiProperty in _properties[fieldType])
				{
					Log.DebugFormat("uiProperty.Name {0}", uiProperty.Name);
					if (uiProperty.PropertyInfo.PropertyType == typeof (Boolean))
					{
						var propValue = uiProperty.Value(field);
						if(Convert.ToBoolean(propValue))
							bag.Set(uiProperty.Name, propValue);
					}
					else if (typeof (string).IsAssignableFrom(uiProperty.PropertyInfo.PropertyType))
					{
						var value = uiProperty.Value(field);
						bag.Set(uiProperty.Name, string.IsNullOrEmpty(value) ? null : value);
					}
					else
					{
						bag.Set(uiProperty.Name, uiProperty.PropertyInfo.GetValue(field, null));
					}
				}

				var input = field as IInput;
				if (input != null)
				{
					// The value is read for this container, so the same field in different rows
					// shows each row's own value; null becomes empty.
					bag.Set("value", input.GetStringValue(viewerContext.CoreModel, container) ?? string.Empty);
					// Help texts are registered with the context under the field's guids.
					viewerContext.RegisterFocusHelp(input.OuterGuid, input.HelpText);
					viewerContext.RegisterClickHelp(field.OuterGuid, input.Explanation);
				}

				var validation = field as IValidationable;
				List<ValidateResult> errors = null;

				if(validation != null)
				{
					// Only errors for this field in this exact container, or with no container
					// when none is given, mark the field as in error.
					errors = GetFieldErrors(field, container, viewerContext);
					if (errors != null && errors.Count > 0)
						bag.Set("error", true);
				}

				var multipleChoiceField = field as MultipleChoiceControl;
				if(multipleChoiceField != null)
				{
					IFieldOption[] subscriptionFilter = null;
					if (viewerContext.SubscriptionContext != null && viewerContext.SubscriptionContext.Values != null)
						subscriptionFilter = viewerContext.SubscriptionContext.Values.GetOptions(multipleChoiceField, viewerContext.CoreModel, container);

					// XML drop-down lists bind their data before their options are read.
					var xmlDropDown = field as XmlDropDownList;
					if(xmlDropDown != null)
						xmlDropDown.BindNow(viewerContext.CoreModel);

					// Options are filtered by the subscription values when the context has them.
					bag.Set("options", multipleChoiceField.GetOptions(subscriptionFilter, viewerContext.CoreModel, container));
				}

				// setup object/view/viewbag
				var disableable = field as IDisableable;
				if(disableable != null)
				{
					// A field inside a grid or panel taken from the bag is enabled only if that
					// container is enabled too; the grid is checked first when both are present.
					var containerGrid = propertyBag["grid"] as DataGrid;
					var containerPanel = propertyBag["panel"] as Panel;

					Func<bool> fieldEnabled = () => disableable.EvaluateEnabled(viewerContext.CoreModel, container);

					if (containerGrid != null)
					{
						Func<bool> gridEnabled = () => containerGrid.EvaluateEnabled(viewerContext.CoreModel, container);

						bag.Set("enabled", gridEnabled() && fieldEnabled());
					}
					else if(containerPanel != null)
					{
						Func<bool> panelEnabled = () => containerPanel.EvaluateEnabled(viewerContext.CoreModel, container);
						bag.Set("enabled", panelEnabled() && fieldEnabled());
					}
					else
					{
						bag.Set("enabled", fieldEnabled());
					}
				}

				if(container != null)
				{
					// Contained fields get ids prefixed with the container guid, as in "c_f", and
					// the outer wrapper id uses the inner guid.
					bag.Set("container", container.OuterGuid);
					bag.Set("id", string.Format("{0}_{1}", container.OuterGuid, field.OuterGuid));
					bag.Set("id_outer", string.Format("{0}_{1}", container.OuterGuid, field.InnerGuid));
				}
				else
				{
					bag.Set("id", field.OuterGuid);
					bag.Set("id_outer", field.InnerGuid);
				}

				bool rendered = false;

				if (errors != null && errors.Count > 0)
					bag.Set("errors", errors);

				// Hidden fields get no view. A device-specific view (the view name followed by the
				// device name) is used when that file exists.
				if(!field.IsHidden && _views.ContainsKey(fieldType))
				{
					// Uses the template mapped at start-up, or its device variant when a file
					// named view name plus device name exists. Example: view TextBox with device
					// Mobile tries TextBoxMobile.vm.
					var viewName = _views[fieldType];

					if(!string.IsNullOrEmpty(deviceName) && ViewExists(viewName + deviceName))
						viewName += deviceName;

					render("/Components/Page/" + viewName);
					rendered = true;
				}

				var executable = field as IExecutable;

				if(executable != null)
				{
					// Flags the executable that Render chose as the page-condition source.
					if(executable.Equals(lastPageConditionExecutable))
						bag.Set("PageConditionIsSet");

					var hasInput  = executable.Input  != null && executable.Input.Count > 0;
					var hasOutput = executable.Output != null && executable.Output.Count > 0;

					// render hidden fields with executables
					if(hasInput && hasOutput)
					{
						if (executable.Input != null)
						{
							// With both inputs and outputs, an Executable template is rendered per
							// input. Check box lists render once per option with the option index
							// as itemName, radio lists once per option with its name, and other
							// inputs once with itemName cleared.
							foreach (var executableInput in executable.Input)
							{
								// Reset on each pass so the value from the previous input does not
								// carry over.
								bag.Set("itemName", null);
								var checkBoxList = executableInput as CheckBoxList;
								var radioButtonList = executableInput as RadioButtonList;
								var multipleChoice = executableInput as MultipleChoiceControl;

								if(checkBoxList != null || radioButtonList != null)
								{
									IFieldOption[] subscriptionFilter = null;
									if (viewerContext.SubscriptionContext != null && viewerContext.SubscriptionContext.Values != null)
										subscriptionFilter = viewerContext.SubscriptionContext.Values.GetOptions(multipleChoice, viewerContext.CoreModel, container);

									var options = multipleChoice.GetOptions(subscriptionFilter, viewerContext.CoreModel, container);
									if (options != null && options.Length != 0)
									{
										for (int i = 0; i < options.Length; i++)
										{
											if (checkBoxList != null)
												bag.Set("itemName", i);
											else if (radioButtonList != null)
												bag.Set("itemName", options[i].Name);

											bag.Set("input", new List<Field>() { executableInput });
											bag.Set("output", executable.Output);
											render("/Components/Page/Executable");
										}
									}
								}
								else
								{
									bag.Set("input", new List<Field> { executableInput } );
									bag.Set("output", executable.Output);
									render("/Components/Page/Executable");
								}
							}
						}
					}

					// Executables count as rendered even when no template ran, so they never fall
					// through to the unsupported view.
					rendered = true;
				}

				var validator = field as IValidator;
				// Validators have no template and are not reported as unsupported.
				if (validator != null) rendered = true;

				// type not supported?
				if(!rendered && !field.IsHidden)
				{
					// A field that is not hidden and has no template, no executable role and no
					// validator role shows the unsupported view, naming its type.
					bag.Set("unsupportedType", fieldType.Name);
					render("/Components/Page/UnsupportedField");
				}
			}
		}

		/// <summary>
		/// Runs a prefill integration against a context built from the execution context. Nothing
		/// happens when a required security level is set and the context's level is below it, or
		/// when input validation is on and fails. Otherwise Init runs once, guarded by the
		/// initialised flag set just before it, and Render runs each time.
		/// </summary>
		public static void InitRenderWrapper(IPrefillIntegration prefillIntegration, IExecutionContext context, ICoreModel model, IFieldIdentificator container)
		{
			PrefillIntegrationContext preContext = CreatePrefillIntegrationContext(context, model, container);

			if (prefillIntegration.RequiredSecurityLevel == null || (preContext.SecurityLevel >= prefillIntegration.RequiredSecurityLevel))
			{
				bool isValid = true;

				if (prefillIntegration.ValidateInput)
				{
					isValid = prefillIntegration.IsInputValid(preContext);
				}

				if (isValid)
				{
					if (!prefillIntegration.IsInitialized(preContext))
					{
						prefillIntegration.SetInititalized(preContext);
						prefillIntegration.Init(preContext);
					}

					prefillIntegration.Render(preContext);
				}
			}
		}

		private static PrefillIntegrationContext CreatePrefillIntegrationContext(IExecutionContext context, ICoreModel model, IFieldIdentificator container)
		{
			// Copies the model, the container and the execution context's security level,
			// container and consumer into a fresh context on each call.
			var preContext = new PrefillIntegrationContext();
			preContext.Model = model;
			preContext.ContainerIdentificator = container;
			preContext.SecurityLevel = context.SecurityLevel;
			preContext.Container = context.Container;
			preContext.Consumer = context.Consumer;

			return preContext;
		}

		private static bool ViewExists(string name)
		{
			// Looks on disk for Views\Components\Page\<name>.vm under the app base directory, on
			// each call.
			string viewFileName = AppDomain.CurrentDomain.BaseDirectory + @"\Views\Components\Page\{0}.vm".FormatWith(name);

			return File.Exists(viewFileName);
		}

		/// <summary>
		/// Get errors for a specific field.
		/// </summary>
		/// <param name="field">the field</param>
		/// <param name="container">container, so we can pull out errorss metched by ox_container if its a gridfield</param>
		/// <param name="viewerContext">the view context</param>
		/// <returns>a list of errors</returns>
		private static List<ValidateResult> GetFieldErrors(Field field, IFieldIdentificator container, ViewerContext viewerContext)
		{
			// An empty container guid counts as no container, so only errors without a container
			// match.
			string containerOuterGuid = null;
			if (container != null)
				containerOuterGuid = container.OuterGuid;

			var result = new List<ValidateResult>();

			foreach (ValidateResult vr in viewerContext.ValidationErrors)
			{
				if (!string.IsNullOrEmpty(containerOuterGuid))
				{
					if (vr.Field == field && vr.Container != null && vr.Container.OuterGuid == containerOuterGuid)
						result.Add(vr);
				}
				else
				{
					if (vr.Field == field && vr.Container == null)
						result.Add(vr);
				}
			}

			return result;
		}

		/// <summary>
		/// Assign the next tab index to an enabled input field.
		/// </summary>
		/// <param name="field">The field</param>
		private static void UpdateTabIndex(Field field)
		{
			// Disabled text boxes and fields that are not inputs get no index; inputs that are
			// field containers also keep theirs untouched.
			var textbox = field as TextBox;
			if (textbox != null && !textbox.Enabled)
				return;

			var input = field as IInput;
			if (input == null)
				return;

			// Pre-increment, so after Render's reset the first index given is 1.
			if (!(field is IFieldContainer))
				input.TabIndex = ++HighestTabIndex;
		}

		/// <summary>
		/// Builds a grid of cells from field positions, merging positions within 10 of each other
		/// through Range. It also finds a focus candidate and a left padding.
		/// </summary>
		internal sealed class Table
		{
			private readonly TableCell[,] _cells;
			private readonly List<Range> _xpos;
			private readonly List<Range> _ypos;

			public Table(Section page, ICoreModel coreModel, out IFocusable setFocus)
			{
				setFocus = null;
				// Left padding starts at 50 and drops to the smallest x position of a visual
				// field, but not below 8. Example: x positions 20 and 5 give 20, then 5, which is
				// raised to 8.
				LeftPadding = 50;

				_xpos = new List<Range>();
				_ypos = new List<Range>();

				Rows = new List<TableRow>();

				foreach (Field field in page.Fields)
				{
					// Contains uses Range.Equals, so a position within 10 of one already listed is
					// not added, and the first one listed stands for the group.
					if (!_xpos.Contains(field.XPos)) _xpos.Add(field.XPos);
					if (!_ypos.Contains(field.YPos)) _ypos.Add(field.YPos);

					var nonVisual = field as INonVisual;

					if (nonVisual == null)
						if (field.XPos < LeftPadding)
							LeftPadding = field.XPos;

					if (LeftPadding < 8)
						LeftPadding = 8;
				}

				// Sorted by exact value through CompareTo.
				_xpos = _xpos.OrderBy(i => i).ToList();
				_ypos = _ypos.OrderBy(i => i).ToList();

				_cells = new TableCell[_ypos.Count, _xpos.Count];

				for (int rowIndex = 0; rowIndex < _ypos.Count; rowIndex++)
				{
					var row = new TableRow();
					Rows.Add(row);

					for (int colIndex = 0; colIndex < _xpos.Count; colIndex++)
					{
						var cell = new TableCell();
						_cells[rowIndex, colIndex] = cell;
						row.Cells.Add(cell);
					}
				}

				foreach (Field field in page.Fields)
				{
					field.UseRelativePositioning = true;
					// IndexOf also uses Range.Equals, so the field lands in the first sorted row
					// and column within 10 of its position. Example: with sorted y values 100 and
					// 115, a field at 108 matches both and goes to row 0.
					var cell = _cells[_ypos.IndexOf(field.YPos), _xpos.IndexOf(field.XPos)];

					cell.Fields.Add(field);

					// Focus goes to the first field in section order that is visible and not a
					// disabled TextBox; a non-focusable field leaves it null and the search
					// continues.
					if (setFocus != null)
						continue;

					var textbox = field as TextBox;
					if (textbox != null && !textbox.Enabled)
						continue;

					if (!field.EvaluateVisible(coreModel, null, true))
						continue;

					setFocus = field as IFocusable;
				}
			}

			public List<TableRow> Rows { get; private set; }

			public int LeftPadding { get; set; }

			#region Nested type: TableCell

			public class TableCell
			{
				public TableCell()
				{
					Fields = new List<Field>();
				}

				public List<Field> Fields { get; set; }

				public bool HasFields
				{
					get { return Fields != null && Fields.Count > 0; }
				}
			}

			#endregion

			#region Nested type: TableRow

			public class TableRow
			{
				public TableRow()
				{
					Cells = new List<TableCell>();
				}

				public List<TableCell> Cells { get; set; }
			}

			#endregion
		}

		#endregion // Instance
	}
}
