/*
 * Holds the message digest as plain objects and fills them from JSON. Deserialize walks
 * action_templates by hand, maps snake_case keys onto the properties and builds one ActionTemplate
 * per entry, filling its ActionData lists from ui_elements, interactions, applicability_filter and
 * rules. Constructors preset strings to empty and lists to empty, so a template whose JSON lacks a
 * section still has lists that can be iterated. Scalar fields read from JSON become null when
 * their key is absent, replacing those empty defaults. Parsing stops with an exception on
 * malformed JSON or a missing required value.
 */
using System;
using System.Collections.Generic;

namespace Evritra.MessagingPlugin
{
	/// <summary>
	/// A piece of a toast: Type "textView" supplies the body text and "button" becomes a toast
	/// button.
	/// </summary>
	public class UiElement
	{
		public string Id { get; set; }

		public string Type { get; set; }

		public string Title { get; set; }

		public UiElement()
		{
			Id = "";
			Type = "";
			Title = "";
		}
	}

	/// <summary>
	/// Links a button through UiElementId to what a click does; Action "launchApp" uses
	/// Application, and "dismissView" is only logged.
	/// </summary>
	public class Interaction
	{
		public string UiElementId { get; set; }

		public string Trigger { get; set; }

		public string Action { get; set; }

		public string Application { get; set; }

		public string ApplicationType { get; set; }

		public string Param { get; set; }

		public Interaction()
		{
			UiElementId = "";
			Trigger = "";
			Action = "";
			Application = "";
			ApplicationType = "";
			Param = "";
		}
	}

	public class TimeBound
	{
		public string RepeatNumber { get; set; }

		public string TimespanBetween { get; set; }

		public TimeBound()
		{
			RepeatNumber = "";
			TimespanBetween = "";
		}
	}


	public class Rule
	{
		public TimeBound TimeBound { get; set; }

		public Rule()
		{
			TimeBound = new TimeBound();
		}
	}

	public class ApplicabilityFilter
	{
		public string Id { get; set; }

		public bool Default { get; set; }

		public ApplicabilityFilter()
		{
			Id = "";
			Default = false;
		}
	}


	public class ActionData
	{
		public string Duration { get; set; }

		public string Title { get; set; }

		public List<UiElement> UiElements { get; set; }

		public List<Interaction> Interactions { get; set; }

		public List<ApplicabilityFilter> ApplicabilityFilter { get; set; }

		public List<Rule> Rules { get; set; }

		public ActionData()
		{
			Duration = "";
			Title = "";
			UiElements = new List<UiElement>();
			Interactions = new List<Interaction>();
			ApplicabilityFilter = new List<ApplicabilityFilter>();
			Rules = new List<Rule>();
		}
	}

	public class ActionTemplate
	{
		public string Id { get; set; }

		public string ActionType { get; set; }

		public ActionData ActionData { get; set; }

		public ActionTemplate()
		{
			Id = "";
			ActionType = "";
			ActionData = new ActionData();
		}
	}

	public class MessageDigestRootObject
	{
		public List<ActionTemplate> ActionTemplates { get; set; }

		public MessageDigestRootObject()
		{
			ActionTemplates = new List<ActionTemplate>();
		}

		public static MessageDigestRootObject Deserialize(string json)
		{
			// JObject.Parse throws on malformed text or on a top-level value that is not an
			// object.
			var root = Newtonsoft.Json.Linq.JObject.Parse(json);
			var result = new MessageDigestRootObject();
			// A missing action_templates key yields null here and the foreach throws, so the whole
			// digest fails to load.
			foreach (var template in (Newtonsoft.Json.Linq.JArray)root["action_templates"])
			{
				var actionTemplate = new ActionTemplate();
				actionTemplate.Id = (string)template["id"];
				actionTemplate.ActionType = (string)template["action_type"];
				actionTemplate.ActionData = new ActionData();

				// Without action_data the template keeps the empty ActionData built just above.
				var actionData = template["action_data"];
				if (actionData != null)
				{
					actionTemplate.ActionData.Duration = (string)actionData["duration"];
					actionTemplate.ActionData.Title = (string)actionData["title"];

					var uiElements = (Newtonsoft.Json.Linq.JArray)actionData["ui_elements"];
					if (uiElements != null)
					{
						foreach (var uiElem in uiElements)
						{
							var uiElement = new UiElement();
							uiElement.Id = (string)uiElem["id"];
							uiElement.Type = (string)uiElem["type"];
							uiElement.Title = (string)uiElem["title"];
							// Elements keep their JSON order, which later sets the order of
							// buttons on the toast.
							actionTemplate.ActionData.UiElements.Add(uiElement);
						}
					}

					var interactions = (Newtonsoft.Json.Linq.JArray)actionData["interactions"];
					if (interactions != null)
					{
						foreach (var elem in interactions)
						{
							var interaction = new Interaction();
							interaction.UiElementId = (string)elem["ui_element_id"];
							interaction.Trigger = (string)elem["trigger"];
							interaction.Action = (string)elem["action"];
							interaction.Application = (string)elem["application"];
							interaction.Param = (string)elem["param"];

							interaction.ApplicationType = (string)elem["application_type"] ?? "default value";
							actionTemplate.ActionData.Interactions.Add(interaction);
						}
					}
					var applicabilityFilter = (Newtonsoft.Json.Linq.JArray)actionData["applicability_filter"];
					if (applicabilityFilter != null)
					{
						foreach (var elem in applicabilityFilter)
						{
							var apFilter = new ApplicabilityFilter();
							apFilter.Id = (string)elem["id"];
							// Each filter needs a "default" value; a missing one makes this cast
							// throw.
							apFilter.Default = (bool)elem["default"];
							actionTemplate.ActionData.ApplicabilityFilter.Add(apFilter);
						}
					}
					var rules = (Newtonsoft.Json.Linq.JArray)actionData["rules"];
					if (rules != null)
					{
						foreach (var rulesElem in rules)
						{
							var rule = new Rule();
							rule.TimeBound = new TimeBound();
							// "TimeBound.Repeat" is looked up as one property name that contains a
							// dot, not as a path; a rule without it throws here.
							rule.TimeBound.RepeatNumber = (string)rulesElem["TimeBound.Repeat"]["RepeatNumber"];
							rule.TimeBound.TimespanBetween = (string)rulesElem["TimeBound.Repeat"]["TimespanBetween"];
							actionTemplate.ActionData.Rules.Add(rule);
						}
					}
				}
				result.ActionTemplates.Add(actionTemplate);
			}

			return result;
		}
	}
}
