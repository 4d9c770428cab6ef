/*
 * Builds, for one output field, a browser-side JavaScript function named condition_<id> that shows
 * or hides that field according to its visible conditions. Conditions are split by where their
 * field lives. Those whose field is on the current section are tested in the browser. Those
 * elsewhere are evaluated on the server, and the outcome is written into the script as an early
 * return. In All mode the first failing test hides the field and returns false; otherwise the
 * first passing test shows it and returns true. If no block returns, the function's tail applies
 * the remaining outcome. The split methods set each condition's ParentCollection, and
 * JavaScriptHelper sets _datagridCondition; both must happen before any condition block is
 * generated.
 */
namespace Garnoto.Components
{
	using System;
	using System.Text;
	using System.Globalization;
	using System.Web;

	using Castle.MonoRail.Framework;

	using eDocument.Core.Model;
	using eDocument.Core.Services.Service;
	using eDocument.DOM;
	using eDocument.Controls;

	/// <summary>
	/// View component used from views as "ConditionScript"; the view supplies the output field and,
	/// for repeated rows, one of the two optional row containers.
	/// </summary>
	[ViewComponentDetails("ConditionScript")]
	public class ConditionScriptComponent : ViewerComponent
	{
		/// <summary>
		/// Set for the script this component builds; GetIfBody reads it while the script is being
		/// built, so it must be set before any condition body is generated.
		/// </summary>
		bool _datagridCondition = false;
		
		/// <summary>
		/// Field whose visibility the script controls: its VisibleConditions drive the whole
		/// script, its OuterGuid names the function and its InnerGuid selects the element that is
		/// shown or hidden.
		/// </summary>
		[ViewComponentParam("outputField", Required = true)]
		public eDocument.Controls.Field OutputField { get; set; }
		
		/// <summary>
		/// Row of a multi-row panel. It is used only when the output field's parent panel has
		/// MaxRows above 1 and this container has a non-empty OuterGuid. Its OuterGuid then
		/// prefixes the output ids and the ids of condition fields in multi-row panels, so each row
		/// gets its own function.
		/// </summary>
		[ViewComponentParam("outputFieldPanelRowContainer", Required = false)]
		public IFieldIdentificator OutputFieldPanelRowContainer { get; set; }
		
		/// <summary>
		/// Datagrid row, used only when the panel-row case does not apply; its OuterGuid prefixes
		/// the ids and switches on the extra hideTableColumnHeader calls.
		/// </summary>
		[ViewComponentParam("outputFieldDatagridRowContainer", Required = false)]
		public IFieldIdentificator OutputFieldDatagridRowContainer { get; set; }

		public override void Render()
		{
			// Writes an empty string when the field has no applicable conditions, so nothing is
			// emitted for it.
			RenderText(GenerateJavaScriptFunction());
		}
		
		/// <summary>
		/// Applies the guards, splits the conditions by page, and hands both halves to
		/// JavaScriptHelper; the split must run first because it sets ParentCollection, which the
		/// condition generator reads.
		/// </summary>
		private string GenerateJavaScriptFunction()
		{
			// No condition
			if (OutputField.VisibleConditions == null) return string.Empty;

			// The outputfield doesn't contain this collection
			if (!OutputField.VisibleConditions.FieldCollection.Contains(OutputField)) return string.Empty;

			// The condition collection is empty!
			if (OutputField.VisibleConditions.Count == 0) return string.Empty;

			// Partitions against the section the viewer iterator is currently on; conditions
			// without a field end up in neither half.
			ConditionCollection conditionsOnThisPage = GetConditionsOnThisPage(OutputField.VisibleConditions, ViewerContext.Iterator.CurrentSection);
			// The new collections get the same All setting as the field's own conditions, so both
			// halves are handled in the same mode.
			conditionsOnThisPage.All = OutputField.VisibleConditions.All;

			ConditionCollection conditionsOnPreviousPages = GetConditionsOnPreviousPages(OutputField.VisibleConditions, ViewerContext.Iterator.CurrentSection);
			conditionsOnPreviousPages.All = OutputField.VisibleConditions.All;

			return JavaScriptHelper(conditionsOnThisPage, conditionsOnPreviousPages);
		}

		/// <summary>
		/// Assembles the whole function. It adds the previous-page outcome first, then one block
		/// per condition on this page in collection order, then the default tail that runs only
		/// when no block returned.
		/// </summary>
		private string JavaScriptHelper(ConditionCollection conditionsOnThisPage, ConditionCollection conditionsOnPreviousPages)
		{
			StringBuilder scriptBuilder = new StringBuilder();

			string conditionsOnPreviousPagesJavaScript = "";

			if (conditionsOnPreviousPages.Count != 0)
			{
				// Conditions on other sections cannot be read in the browser, so they are
				// evaluated here against the core model and only their outcome reaches the script.
				bool conditionsOnPreviousPagesSucceeded = conditionsOnPreviousPages.Evaluate(ViewerContext.CoreModel, null);

				// In All mode only a failure decides the result (hide and return false); in Any
				// mode only a success does (show and return true). Otherwise the string stays
				// empty and the browser tests decide. Example: in All mode with one false
				// condition on an earlier page, the function always hides the field before any
				// browser test runs.
				if (OutputField.VisibleConditions.All)
				{
					if(!conditionsOnPreviousPagesSucceeded)
					{
						conditionsOnPreviousPagesJavaScript =
		"\n\n" +
		"\t //test on previous pages failed. hiding field and returning.\n" +
		"\t jquery(outputField).css('display', 'none');\n" +
		"\t return false;";
					}
				}
				else
				{
					// If any of the conditions on previous page succeeded we have to show the field.
					if(conditionsOnPreviousPagesSucceeded)
					{
						conditionsOnPreviousPagesJavaScript =
		"\n\n" +
		"\t //test on previous pages success. showing field and returning.\n" +
		"\t jquery(outputField).css('display', 'inline');\n" +
		"\t return true;";
					}
				}
			}

			// Reset before the ids are worked out, so a value left from an earlier call on the
			// same instance does not add header calls to a field outside a datagrid.
			_datagridCondition = false;

			// The outer id names the generated function; the inner id selects the element whose
			// display is toggled.
			string outputFieldID = OutputField.OuterGuid;
			string outputFieldInnerID = OutputField.InnerGuid;

			// Multi-row panel case: both ids get the row container prefix. Example: container
			// "row" and field OuterGuid "fld" give function condition_row_fld.
			if (OutputField.ParentPanel != null && OutputField.ParentPanel.MaxRows > 1 && 
				OutputFieldPanelRowContainer != null && !String.IsNullOrEmpty(OutputFieldPanelRowContainer.OuterGuid))
			{
				
				outputFieldID = OutputFieldPanelRowContainer.OuterGuid + "_" + outputFieldID;
				outputFieldInnerID = OutputFieldPanelRowContainer.OuterGuid + "_" + outputFieldInnerID;
			}
			else if (OutputFieldDatagridRowContainer != null)
			{
				_datagridCondition = true;

				outputFieldID = OutputFieldDatagridRowContainer.OuterGuid + "_" + outputFieldID;
				outputFieldInnerID = OutputFieldDatagridRowContainer.OuterGuid + "_" + outputFieldInnerID;
			}
			else if(OutputField.ParentPanel != null)
			{
				outputFieldInnerID = OutputField.ParentPanel.OuterGuid + "_" + outputFieldInnerID;
			}
			
			// conditionField is declared once here and reassigned by each condition block that
			// follows.
			scriptBuilder.Append(
				"\n" +
				"function condition_" + outputFieldID + "()\n" +
				"{\n" +
				"\t var outputField = jquery('#" + outputFieldInnerID + "');\n" +
				"\t var conditionField;");

			// Placed before the browser tests so its early return, when present, wins over them.
			scriptBuilder.Append(conditionsOnPreviousPagesJavaScript);

			// Each block either returns from the function or falls through to the next condition.
			foreach( Condition condition in conditionsOnThisPage )
			{
				scriptBuilder.Append(this.ConditionGenerateJavaScript(condition));
			}

			// Reached only when no block returned. In All mode that means every test held, so the
			// field is shown. In Any mode it means none held, so the field is hidden.
			if (OutputField.VisibleConditions.All)
			{
				scriptBuilder.Append("\n\n\t jquery(outputField).css('display', 'inline');");
				if( _datagridCondition == true )
		 			scriptBuilder.Append("\n\t\t hideTableColumnHeader(outputField);");
			
				scriptBuilder.Append("\n\t return true;");
			}
			else
			{
				scriptBuilder.Append("\n\n\t jquery(outputField).css('display', 'none');");				
				if( _datagridCondition == true )
		 			scriptBuilder.Append("\n\t\t hideTableColumnHeader(outputField);");
				
				scriptBuilder.Append("\n\t return false;");
			}

			scriptBuilder.Append("\n}\n");

			return scriptBuilder.ToString();
		}

		#region Condition's javascript methods

		/// <summary>
		/// Returns one condition's block of script, or an empty string when the condition has no
		/// field or its operator is None. The block's tests follow the mode of the condition's
		/// ParentCollection: in All mode the negated test hides and returns, and in Any mode the
		/// direct test shows and returns. Any operator that is not handled for NumberBox, TextBox
		/// or FileBox throws.
		/// </summary>
		public string ConditionGenerateJavaScript(Condition condition)
		{
			if (condition.ConditionField == null) return "";
			if (condition.LogicalOperator == LogicalOperator.None) return "";

			// The condition field's id is prefixed to match how it was rendered. The row container
			// is used when the field is in a multi-row panel, its own panel otherwise, and the
			// datagrid row when the field has no panel.
			eDocument.Controls.Field conditionField = condition.ConditionField;
			string conditionFieldId = conditionField.OuterGuid;

			if (conditionField.ParentPanel != null && conditionField.ParentPanel.MaxRows > 1 && OutputFieldPanelRowContainer != null && !String.IsNullOrEmpty(OutputFieldPanelRowContainer.OuterGuid))
			{
				conditionFieldId = OutputFieldPanelRowContainer.OuterGuid + "_" + conditionFieldId;
			}
			else if (conditionField.ParentPanel != null)
			{
				conditionFieldId = conditionField.ParentPanel.OuterGuid + "_" + conditionFieldId;
			}
			else if(OutputFieldDatagridRowContainer != null)
			{
				conditionFieldId = OutputFieldDatagridRowContainer.OuterGuid + "_" + conditionFieldId;
			}

			StringBuilder javaScriptBuilder = new StringBuilder();

			// The wrapper id reuses whatever prefix was added (the full id minus the trailing
			// OuterGuid) with the InnerGuid. Example: "p_fld" with OuterGuid "fld" keeps "p_" and
			// appends the InnerGuid.
			javaScriptBuilder.Append(
			"\n\n" +
			"\t divConditionField = jquery('#"+ conditionFieldId.Substring(0, conditionFieldId.Length - conditionField.OuterGuid.Length) + conditionField.InnerGuid +"');");
			
			//If the element containg the conditional field will be displayed as hidden we will assume that the condition cannot succeed.
			// In All mode that hides the output field at once; otherwise only this condition's test is
			// skipped, and the later conditions are still tested.
			if (condition.ParentCollection.All)
				javaScriptBuilder.Append("\n\n\t if(jquery(divConditionField).css('display') == 'none') " + GetIfBody(false));
			else
				javaScriptBuilder.Append("\n\n\t if(jquery(divConditionField).css('display') != 'none') {");
			
			// NumberBox
			if (conditionField is NumberBox)
			{
				// Number boxes are read by id, and the condition value is written unquoted as a
				// script number, so the trimmed string value is compared with it through the
				// script's type coercion.
				javaScriptBuilder.Append(
				"\n\n" +
				"\t conditionField = document.getElementById('" + conditionFieldId + "');");

				// Example: value 5 in All mode emits if(value != 5) hide; in Any mode it emits
				// if(value == 5) show.
				if (condition.LogicalOperator == LogicalOperator.Equals)
				{
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) != " + condition.ConditionValue.ToString().Trim() + ")" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) == " + condition.ConditionValue.ToString().Trim() + ")" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.NotEquals)
				{
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) == " + condition.ConditionValue.ToString().Trim() + ")" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) != " + condition.ConditionValue.ToString().Trim() + ")" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.HasNoValue)
				{
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) != '')" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) == '')" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.HasValue)
				{
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) == '')" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) != '')" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.NotLessThan)
				{
					// NotLessThan means at least the value: Any mode tests >=, while All mode
					// hides when the field is below it.
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) < " + condition.ConditionValue.ToString().Trim() + ")" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) >= " + condition.ConditionValue.ToString().Trim() + ")" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.NotGreaterThan)
				{
					// NotGreaterThan means at most the value: Any mode tests <=, while All mode
					// hides when the field is above it.
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) > " + condition.ConditionValue.ToString().Trim() + ")" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) <= " + condition.ConditionValue.ToString().Trim() + ")" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.GreaterThan)
				{
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) <= " + condition.ConditionValue.ToString().Trim() + ")" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) > " + condition.ConditionValue.ToString().Trim() + ")" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.LessThan)
				{
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) >= " + condition.ConditionValue.ToString().Trim() + ")" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) < " + condition.ConditionValue.ToString().Trim() + ")" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.DoesMatchRegex )
				{
					// The trimmed condition value is written between slashes as a script regex
					// literal and tested against the trimmed field value.
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t var regexp = /" + condition.ConditionValue.ToString().Trim() + "/;\n"+
							"\t if(regexp.test(jQuery.trim(conditionField.value)) == false)" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t var regexp = /" + condition.ConditionValue.ToString().Trim() + "/;\n"+
							"\t if(regexp.test(jQuery.trim(conditionField.value)) == true)" + GetIfBody(true));
					}
				}

				else if (condition.LogicalOperator == LogicalOperator.DoesNotMatchRegex )
				{
					// In All mode a successful match (test not false) counts as failure; in Any
					// mode a failed match counts as success.
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t var regexp = /" + condition.ConditionValue.ToString().Trim() + "/;\n"+
							"\t if(regexp.test(jQuery.trim(conditionField.value)) != false)" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t var regexp = /" + condition.ConditionValue.ToString().Trim() + "/;\n"+
							"\t if(regexp.test(jQuery.trim(conditionField.value)) != true)" + GetIfBody(true));
					}
				}
				else
				{
					// Text-only operators such as Contains or StartsWith have no number form and
					// end up here.
					throw new Exception("Unknown logical operator for numberbox");
				}
			}
			// TextBox and FileBox
			else if (conditionField is TextBox || conditionField is FileBox)
			{
				// Text and file inputs are read by id; a file input's value is compared like text.
				javaScriptBuilder.Append(
				"\n\n" +
				"\t conditionField = document.getElementById('" + conditionFieldId +"');");
				// Text values are written as quoted script strings, so quotes in them are escaped.
				string textValue = HttpUtility.JavaScriptStringEncode(Convert.ToString(condition.ConditionValue).Trim());

				if (condition.LogicalOperator == LogicalOperator.Equals)
				{
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) != '" + textValue + "')" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) == '" + textValue + "')" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.NotEquals)
				{
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) == '" + textValue + "')" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) != '" + textValue + "')" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.HasNoValue)
				{
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) != '')" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) == '')" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.HasValue)
				{
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) == '')" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value) != '')" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.Contains)
				{
					// indexOf returns -1 when the text is absent, so the two modes test == -1 and
					// != -1 respectively.
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value).indexOf('" + textValue + "') == -1 )" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value).indexOf('" + textValue + "') != -1 )" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.NotContains)
				{
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value).indexOf('" + textValue + "') != -1 )" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value).indexOf('" + textValue + "') == -1 )" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.StartsWith)
				{
					// StartsWith holds when the text is found at position 0.
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value).indexOf('" + textValue + "') != 0 )" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value).indexOf('" + textValue + "') == 0 )" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.NotStartsWith)
				{
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value).indexOf('" + textValue + "') == 0 )" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value).indexOf('" + textValue + "') != 0 )" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.EndsWith)
				{
					// The search starts at the field length minus the length of the trimmed
					// condition text, so a hit means the field ends with it. Example: "report.pdf"
					// with "pdf" starts at 7 and finds it at 7.
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value).indexOf('" + textValue + "', jQuery.trim(conditionField.value).length - " + condition.ConditionValue.ToString().Trim().Length.ToString() + ") == -1 )" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value).indexOf('" + textValue + "', jQuery.trim(conditionField.value).length - " + condition.ConditionValue.ToString().Trim().Length.ToString() + ") != -1 )" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.NotEndsWith)
				{
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value).indexOf('" + textValue + "', jQuery.trim(conditionField.value).length - " + condition.ConditionValue.ToString().Trim().Length.ToString() + ") != -1 )" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t if(jQuery.trim(conditionField.value).indexOf('" + textValue + "', jQuery.trim(conditionField.value).length - " + condition.ConditionValue.ToString().Trim().Length.ToString() + ") == -1 )" + GetIfBody(true));
					}
				}
				else if (condition.LogicalOperator == LogicalOperator.DoesMatchRegex )
				{
					// Same regex form as for number boxes; the regex text is not passed through
					// the string encoding used for the quoted comparisons.
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t var regexp = /" + condition.ConditionValue.ToString().Trim() + "/;\n"+
							"\t if(regexp.test(jQuery.trim(conditionField.value)) == false)" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t var regexp = /" + condition.ConditionValue.ToString().Trim() + "/;\n"+
							"\t if(regexp.test(jQuery.trim(conditionField.value)) == true)" + GetIfBody(true));
					}
				}

				else if (condition.LogicalOperator == LogicalOperator.DoesNotMatchRegex )
				{
					if (condition.ParentCollection.All)
					{
						javaScriptBuilder.Append("\n" +
							"\t var regexp = /" + condition.ConditionValue.ToString().Trim() + "/;\n"+
							"\t if(regexp.test(jQuery.trim(conditionField.value)) != false)" + GetIfBody(false));
					}
					else
					{
						javaScriptBuilder.Append("\n" +
							"\t var regexp = /" + condition.ConditionValue.ToString().Trim() + "/;\n"+
							"\t if(regexp.test(jQuery.trim(conditionField.value)) != true)" + GetIfBody(true));
					}
				}
				else
				{
					// Operators outside the text set, such as the numeric comparisons, end up
					// here.
					throw new Exception("Unknown logical operator for textbox or filebox");
				}
			}
			else if (conditionField is MultipleChoiceControl)
			{
				// Radio buttons share a name, so all of them are fetched with getElementsByName
				// and the condition option is matched by its position among them. Only Equals,
				// NotEquals, HasNoValue and HasValue add a test here.
				if (conditionField is RadioButtonList)
				{
					MultipleChoiceControl multipleChoiceControlField = (MultipleChoiceControl)conditionField;

					// The condition value must be a FieldOption, or the cast throws; an option not
					// in Options gives index -1, which no radio position matches.
					FieldOption selectedOption = (FieldOption)condition.ConditionValue;

					int index = multipleChoiceControlField.Options.IndexOf(selectedOption);

					javaScriptBuilder.Append(
					"\n" +
					"\t conditionField = document.getElementsByName('" + conditionFieldId + "');");

					if (condition.LogicalOperator == LogicalOperator.Equals)
					{
						if (condition.ParentCollection.All)
						{
							javaScriptBuilder.Append("\n" +
								 "\t var match = false;\n" +
								 "\t for(i = 0 ; i < conditionField.length ; i++)\n" +
								 "\t {\n" +
								 "\t\t if(conditionField[i].checked && i == " + index.ToString() + ")\n" +
								 "\t\t {\n" +
								 "\t\t\t match = true;\n" +
								 "\t\t\t break;\n" +
								 "\t\t }\n" +
								 "\t }\n" +
								 "\t if(!match)" + GetIfBody(false));
						}
						else
						{
							// In Any mode the show-and-return sits inside the loop, so the first
							// checked radio at the index ends the function.
							javaScriptBuilder.Append("\n" +
								 "\t for(i = 0; i < conditionField.length; i++)\n" +
								 "\t {\n" +
								 "\t\t if(conditionField[i].checked && i == " + index.ToString() + ")" + GetIfBody(true) + "\n" +
								 "\t }");
						}
					}
					else if (condition.LogicalOperator == LogicalOperator.NotEquals)
					{
						if (condition.ParentCollection.All)
						{
							// In All mode, NotEquals fails as soon as the radio at the index is
							// checked, so the hide sits inside the loop.
							javaScriptBuilder.Append("\n" +
								 "\t for(i = 0 ; i < conditionField.length ; i++)\n" +
								 "\t {\n" +
								 "\t\t if(conditionField[i].checked && i == " + index.ToString() + ")" + GetIfBody(false) + "\n" +
								 "\t }");
						}
						else
						{
							javaScriptBuilder.Append("\n" +
								 "\t var match = false;\n" +
								 "\t for(i = 0 ; i < conditionField.length ; i++)\n" +
								 "\t {\n" +
								 "\t\t if(conditionField[i].checked && i == " + index.ToString() + ")\n" +
								 "\t\t {\n" +
								 "\t\t\t match = true;\n" +
								 "\t\t\t break;\n" +
								 "\t\t }\n" +
								 "\t }\n" +
								 "\t if(!match)" + GetIfBody(true));
						}
					}
					else if (condition.LogicalOperator == LogicalOperator.HasNoValue)
					{
						if (condition.ParentCollection.All)
						{
							// HasNoValue in All mode fails on the first checked radio.
							javaScriptBuilder.Append("\n" +
								"\t for(i = 0 ; i < conditionField.length ; i++)\n" +
								"\t {\n" +
								 "\t\t if(conditionField[i].checked)" + GetIfBody(false) + "\n" +
								 "\t }");
						}
						else
						{
							javaScriptBuilder.Append("\n" +
								"\t var match = false;\n" +
								"\t for(i = 0 ; i < conditionField.length ; i++)\n" +
								"\t {\n" +
								 "\t\t if(conditionField[i].checked)\n" +
								 "\t\t {\n" +
								 "\t\t\t match = true;\n" +
								 "\t\t\t break;\n" +
								 "\t\t }\n" +
								 "\t }\n" +
								 "\t if(!match)" + GetIfBody(true));
						}
					}
					else if (condition.LogicalOperator == LogicalOperator.HasValue)
					{
						if (condition.ParentCollection.All)
						{
							javaScriptBuilder.Append("\n" +
								 "\t var match = false;\n" +
								 "\t for(i = 0 ; i < conditionField.length ; i++)\n" +
								 "\t {\n" +
								 "\t\t if(conditionField[i].checked)\n" +
								 "\t\t {\n" +
								 "\t\t\t match = true;\n" +
								 "\t\t\t break;\n" +
								 "\t\t }\n" +
								 "\t }\n" +
								 "\t if(!match)" + GetIfBody(false));
						}
						else
						{
							javaScriptBuilder.Append("\n" +
								 "\t for(i = 0 ; i < conditionField.length ; i++)\n" +
								 "\t {\n" +
								 "\t\t if(conditionField[i].checked)" + GetIfBody(true) + "\n" +
								 "\t }");
						}
					}
				}
				// A separate if from the radio check; the DropDownList branch below is its else.
				if (conditionField is CheckBoxList)
				{
					MultipleChoiceControl multipleChoiceControlField = (MultipleChoiceControl)conditionField;

					FieldOption selectedOption = (FieldOption)condition.ConditionValue;

					// Each check box is addressed by the field id, a hyphen and its option index.
					// Example: "p_fld" with index 2 reads "p_fld-2".
					int index = multipleChoiceControlField.Options.IndexOf(selectedOption);

					if (condition.LogicalOperator == LogicalOperator.Equals)
					{
						if (condition.ParentCollection.All)
						{
							javaScriptBuilder.Append("\n" +
								"\t conditionField = document.getElementById('" + conditionFieldId + "-" + index.ToString() + "');\n"+
								"\t var match = false;\n" +
								"\t\t if(conditionField.checked)\n" +
								"\t\t\t match = true;\n" +
								"\t if(!match)" + GetIfBody(false));
						}
						else
						{
							javaScriptBuilder.Append("\n" +
								"\t conditionField = document.getElementById('" + conditionFieldId + "-" + index.ToString() + "');\n" +
								"\t\t if(conditionField.checked)" + GetIfBody(true));
						}
					}
					else if (condition.LogicalOperator == LogicalOperator.NotEquals)
					{
						if (condition.ParentCollection.All)
						{
							javaScriptBuilder.Append("\n" +
								 "\t conditionField = document.getElementById('" + conditionFieldId + "-" + index.ToString() + "');\n" +
								 "\t if(conditionField.checked)" + GetIfBody(false));
						}
						else
						{
							javaScriptBuilder.Append("\n" +
								 "\t conditionField = document.getElementById('" + conditionFieldId + "-" + index.ToString() + "');\n" +
								 "\t var match = false;\n" +
								 "\t if(conditionField.checked)\n" +
								 "\t {\n" +
								 "\t\t match = true;\n" +
								 "\t }\n" +
								 "\t if(!match)" + GetIfBody(true));
						}
					}
					else if (condition.LogicalOperator == LogicalOperator.HasNoValue)
					{
						if (condition.ParentCollection.All)
						{
							// HasNoValue and HasValue look at every box, selected with jQuery's
							// id-prefix selector on the field id.
							javaScriptBuilder.Append("\n" +
								"\t conditionField = jquery('input[id^="+ conditionFieldId +"]');\n" +						
								"\t for(i = 0 ; i < conditionField.length ; i++)\n" +
								"\t {\n" +
								 "\t\t if(conditionField[i].checked)" + GetIfBody(false) + "\n" +
								 "\t }");
						}
						else
						{
							javaScriptBuilder.Append("\n" +
								"\t conditionField = jquery('input[id^="+ conditionFieldId +"]');\n" +
								"\t var match = false;\n" +
								"\t for(i = 0 ; i < conditionField.length ; i++)\n" +
								"\t {\n" +
								 "\t\t if(conditionField[i].checked)\n" +
								 "\t\t {\n" +
								 "\t\t\t match = true;\n" +
								 "\t\t\t break;\n" +
								 "\t\t }\n" +
								 "\t }\n" +
								 "\t if(!match)" + GetIfBody(true));
						}
					}
					else if (condition.LogicalOperator == LogicalOperator.HasValue)
					{						
						if (condition.ParentCollection.All)
						{		
							javaScriptBuilder.Append("\n" +
								"\t conditionField = jquery('input[id^="+ conditionFieldId +"]');\n" + 
								"\t var match = false;\n" +
								"\t for(i = 0 ; i < conditionField.length ; i++)\n" +
								"\t {\n" +
								 "\t\t if(conditionField[i].checked)\n" +
								 "\t\t {\n" +
								 "\t\t\t match = true;\n" +
								 "\t\t\t break;\n" +
								 "\t\t }\n" +
								 "\t }\n" +
								 "\t if(!match)" + GetIfBody(false));
						}
						else
						{
							javaScriptBuilder.Append("\n" +
								"\t conditionField = jquery('input[id^="+ conditionFieldId +"]');\n" + 
								 "\t for(i = 0 ; i < conditionField.length ; i++)\n" +
								 "\t {\n" +
								 "\t\t if(conditionField[i].checked)" + GetIfBody(true) + "\n" +
								 "\t }");
						}
					}
				}
				else if (conditionField is DropDownList)
				{
					// Drop-down conditions compare selectedIndex with the option's position in
					// Options.
					DropDownList dropdownBoxField = (DropDownList)conditionField;

					FieldOption selectedOption = (FieldOption)condition.ConditionValue;

					int index = dropdownBoxField.Options.IndexOf(selectedOption);

					// A blank first item shifts every real option down by one. Example: the second
					// option (index 1) has selectedIndex 2 when the blank item is present.
					if (dropdownBoxField.InsertBlankItem) index++;

					javaScriptBuilder.Append(
						"\n\n" +
						"\t conditionField = document.getElementById('" + conditionFieldId + "');");
				
					if (condition.LogicalOperator == LogicalOperator.Equals)
					{
						if (condition.ParentCollection.All)
						{
							javaScriptBuilder.Append("\n" +
								 "\t var selectedIndex = conditionField.selectedIndex\n" +
								 "\t if(selectedIndex != " + index.ToString() + ")" + GetIfBody(false));
						}
						else
						{
							javaScriptBuilder.Append("\n" +
								 "\t var selectedIndex = conditionField.selectedIndex;\n" +
								 "\t if(selectedIndex == " + index.ToString() + ")" + GetIfBody(true));
						}
					}
					else if (condition.LogicalOperator == LogicalOperator.NotEquals)
					{
						if (condition.ParentCollection.All)
						{
							javaScriptBuilder.Append("\n" +
								 "\t var selectedIndex = conditionField.selectedIndex\n" +
								 "\t if(selectedIndex == " + index.ToString() + ")" + GetIfBody(false));
						}
						else
						{
							javaScriptBuilder.Append("\n" +
								 "\t var selectedIndex = conditionField.selectedIndex\n" +
								 "\t if(selectedIndex != " + index.ToString() + ")" + GetIfBody(true));
						}
					}
					else if (condition.LogicalOperator == LogicalOperator.HasNoValue)
					{
						// With a blank item, "no value" means selectedIndex 0.
						if (condition.ParentCollection.All)
						{
							javaScriptBuilder.Append("\n" +
								 "\t var selectedIndex = conditionField.selectedIndex");
							if (dropdownBoxField.InsertBlankItem)
							{
								javaScriptBuilder.Append("\n\t if(selectedIndex != 0)" + GetIfBody(false));
							}
							else
							{
								// Without a blank item a selection always exists, so in All mode
								// HasNoValue emits an unconditional block and the function returns
								// there.
								javaScriptBuilder.Append(GetIfBody(false));
							}
						}
						else
						{
							javaScriptBuilder.Append("\n" +
								 "\t var selectedIndex = conditionField.selectedIndex");
							// In Any mode without a blank item, HasNoValue can never hold, so only
							// the selectedIndex line is emitted and no test is added.
							if (dropdownBoxField.InsertBlankItem)
							{
								javaScriptBuilder.Append("\n\t if(selectedIndex == 0)" + GetIfBody(true));
							}
						}
					}
					else if (condition.LogicalOperator == LogicalOperator.HasValue)
					{
						// HasValue fails only on the blank item. Without one, All mode adds no
						// test because the condition always holds.
						if (condition.ParentCollection.All)
						{
							javaScriptBuilder.Append("\n\t var selectedIndex = conditionField.selectedIndex;");
							if (dropdownBoxField.InsertBlankItem)
							{
								javaScriptBuilder.Append("\n\t if(selectedIndex == 0)" + GetIfBody(false));
							}
						}
						else
						{
							javaScriptBuilder.Append("\n\t var selectedIndex = conditionField.selectedIndex;");
							if (dropdownBoxField.InsertBlankItem)
							{
								javaScriptBuilder.Append("\n\t if(selectedIndex != 0)" + GetIfBody(true));
							}
							else
							{
								// Without a blank item HasValue always holds, so in Any mode
								// the block is unconditional.
								javaScriptBuilder.Append(GetIfBody(true));
							}
						}
					}
				}
			}
			// Datagrid condition fields are skipped
			else if (!(conditionField is DataGrid))
			{
				// Any other field type is rejected.
				throw new Exception("unknown condition field");
			}

			// Closes the brace opened by the display guard, which is left open only in Any mode.
			if (!condition.ParentCollection.All)
				javaScriptBuilder.Append("\n\t }");

			return javaScriptBuilder.ToString();
		}
			
		/// <summary>
		/// Returns the braced body that sets the output field's display to inline or none, hides
		/// the column header in datagrid mode, and returns the same boolean. The body is placed
		/// directly after an if(...) or emitted bare as an unconditional block.
		/// </summary>
		private string GetIfBody(bool visible)
		{
			string ifBody = "\n" +
				 "\t {\n" +
				 "\t\t jquery(outputField).css('display', '" + (visible? "inline" : "none") + "');";

			if (_datagridCondition)
				ifBody += "\n\t\t hideTableColumnHeader(outputField);";
			
			ifBody += "\n"+
				 "\t\t return " + visible.ToString(CultureInfo.InvariantCulture).ToLower() + ";\n" +
				 "\t }";
			return ifBody;
		}
		
		#endregion
	  
		#region Previous page condition methods
		
		/// <summary>
		/// Selects the conditions whose field the current section contains. It also sets
		/// ParentCollection on every condition, including those without a field, and
		/// ConditionGenerateJavaScript reads that later.
		/// </summary>
		static ConditionCollection GetConditionsOnThisPage(ConditionCollection visibleConditions, Section currentPage )
		{
			ConditionCollection result = new ConditionCollection();
	 
			foreach (Condition condition in visibleConditions)
			{
				if (condition.ConditionField != null)
				{
					// Conditions whose field is on the current section, also in a panel of it, count as
					// on this page.
					if (currentPage.ContainsField(condition.ConditionField))
						result.Add(condition);
				}

				condition.ParentCollection = visibleConditions;
			}

			return result;
		}

		/// <summary>
		/// Complement of GetConditionsOnThisPage over conditions that have a field; it sets the
		/// same ParentCollection, so calling both is harmless.
		/// </summary>
		static ConditionCollection GetConditionsOnPreviousPages(ConditionCollection visibleConditions, Section currentPage)
		{
			ConditionCollection result = new ConditionCollection();

			foreach (Condition condition in visibleConditions)
			{
				if (condition.ConditionField != null)
				{
					// Fields elsewhere than on the current section or in its panels count as on a
					// previous page.
					if (!currentPage.ContainsField(condition.ConditionField))
					{
						result.Add(condition);
					}
				}

				condition.ParentCollection = visibleConditions;
			}

			return result;
		}

		#endregion
	}
}
