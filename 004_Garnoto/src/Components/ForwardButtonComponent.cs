/*
 * Chooses and renders the forward button. Off the summary page, it renders "summary" on the last
 * step and "next" otherwise. On the summary page, if the template has a workflow, it looks for the
 * rules that leave the current workflow status and pass IsFlowRuleMatch, and renders one flowrule
 * section per rule. When no rule applies, it renders a pay, sign or submit section. Enabled or
 * disabled always depends on whether the bag contains "canSubmit".
 */
using System;
using System.Linq;
using Castle.MonoRail.Framework;
using eDocument.Viewer.Controls;
using eDocument.Viewer.Model.Context;
using eDocument.Viewer.Services;
using Garnoto.Common;
using Garnoto.Exceptions;


namespace Garnoto.Components
{
    [ViewComponentDetails("ForwardButton", Sections = "next," +
                                                      "summary," +
                                                      "submit_enabled,"+
                                                      "submit_disabled,"+
                                                      "pay_enabled,"+
                                                      "pay_disabled,"+
                                                      "flowrule_enabled,"+
                                                      "flowrule_disabled," +
                                                      "sign_enabled,"+
                                                      "sign_disabled")]
    public class ForwardButtonComponent : ViewerComponent
    {
        public override void Render()
        {
            if (ViewerContext.IsShowingSummaryPage)
            {
                // A direct cast: a bag value of another type throws instead of yielding null.
                var form = (Models.Form) PropertyBag["form"];
                var hasFlow = ViewerContext.Template.Flow != null;
                int flowrulescount = 0;

                if (hasFlow)
                {
                    // The current workflow status name comes from the document metadata.
                    var currentStatusName = ViewerContext.CoreModel.GetMeta("edoc:Workflow.CurrentStatus");

                    // Status names are compared case-insensitively with invariant culture rules.
                    var currentStatusRules = ViewerContext.Template.Flow.Rules.Where(
                        rule => String.Compare(rule.FromStatus.Name, currentStatusName, StringComparison.InvariantCultureIgnoreCase) == 0);

                    // Any error reported while matching a rule becomes a KomException and stops
                    // the render.
                    Action<string> onError = message =>
                    {
                        throw new KomException(message);
                    };

                    // The query is deferred, so Count() and the foreach below each run
                    // IsFlowRuleMatch over every rule again.
                    var availableflowrules =
                        currentStatusRules.Where(rule => ForwardSummarySubmitNavigatorButton.IsFlowRuleMatch(rule, ViewerContext, onError));


                    flowrulescount = availableflowrules.Count();
                    if (flowrulescount > 0)
                    {
                        // Only the presence of the "canSubmit" key counts, not its value.
                        var flowsection = "flowrule_" + (PropertyBag.Contains("canSubmit") ? "enabled" : "disabled");
                        foreach (var flowrule in availableflowrules)
                        {
                            PropertyBag["flowrule"] = flowrule.Name;

                            // "fieldrule" is flagged only when exactly one rule applies.
                            if (flowrulescount == 1)
                                PropertyBag["fieldrule"] = true;

                            RenderSection(flowsection);
                        }
                    }
                }

                if (flowrulescount == 0)
                {
                    string section;
                    // Payment takes precedence over signing, and signing over a plain submit.
                    if (form.IsToBePaid())
                        section = "pay_";
                    else if (form.IsToBeSigned())
                        section = "sign_";
                    else
                        section = "submit_";

                    section += PropertyBag.Contains("canSubmit") ? "enabled" : "disabled";
                    RenderSection(section);

                }
            }
            else
            {
                if (!ViewerContext.Iterator.CanMoveNext(ViewerContext.CoreModel))
                    RenderSection("summary");
                else
                    RenderSection("next");
            }
        }
    }
}
