/*
 * Turns survey questions into interactive answer controls and formats stored answers as display
 * text. GetControl switches on the question's template string and calls one Question* builder.
 * That builder writes UI properties and callbacks into the SurveyAnswerModel's string-keyed bag.
 * Every builder installs a "SetValue" delegate that turns a stored value into model.Value (a no-op
 * for display-only templates) and a "GetValue" delegate that turns model.Value back into a
 * storable value. Many builders also add "Click" and other handlers. Table-bound list pickers
 * query the database through the container-resolved factory and reload when related sibling
 * answers change. The static GetValue builds display text for an answer without needing a model.
 */
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Hardware;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Models;
using Velvobex.Portable.Models.Survey;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Script;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI;
using Jint.Native;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Velvobex.Portable.Model.Survey
{
	public static class SurveyAnswerControl
	{
		/// <summary>
		/// Shared delegates installed as SetValue and GetValue by templates that hold no answer of
		/// their own (buttons, labels, tabs, repeaters). SetValue ignores its input and GetValue
		/// yields null.
		/// </summary>
		static readonly Action<string> NoOp = v => { };
		static readonly Func<object> GetNull = () => { return null; };

		/// <summary>
		/// Produces display text for a stored answer. It returns null when there is no value,
		/// "Set"/"Not Set" for check boxes and the fixed word "Picture" for pictures. List pickers
		/// get looked-up option text. Every other template gets the raw value's string form.
		/// </summary>
		public static string GetValue(ClientSurveyAnswer answer, ClientSurveyQuestion question)
		{
			var clr = ClrObject.FromSurveyQuestionConfig(question.Configuration);

			if (answer.Value == null) return null;

			switch (question.Template)
			{
				case "Chk":
					bool b;
					var s = (answer.Value == null ? null : answer.Value.ToString());
					// Blank text or "false" in any case gives false, and "true" in any case gives
					// true. Any other text goes to Boolean.Parse, which throws a FormatException
					// for strings such as "yes". This mirrors the parsing in the check-box
					// SetValue.
					if (String.IsNullOrWhiteSpace(s))
						b = false;
					else if (s.ToLowerInvariant() == "false")
						b = false;
					else if (s.Equals("true", StringComparison.OrdinalIgnoreCase))
						b = true;
					else
						b = Boolean.Parse(s);
					return b ? "Set" : "Not Set";
				case "Picture":
					return "Picture";
				case "ListPicker":
					{
						// Table and column names from configuration are placed inside [...]
						// quoting in the SQL text, so SanitiseIdentifier strips ']' from them
						// first.
						var tableName = SanitiseIdentifier(clr.GetValueOrDefault("TableName", ""));
						var displayColumn = SanitiseIdentifier(clr.GetValueOrDefault("DisplayColumn", ""));
						// The answer is treated as row ids of a table only when both names are
						// present. Otherwise control falls through to the static Options list
						// below.
						if (!String.IsNullOrWhiteSpace(tableName) && !String.IsNullOrWhiteSpace(displayColumn))
						{
							var multiselect = clr.GetValueOrDefault("Multiselect", "False").Equals("true", StringComparison.OrdinalIgnoreCase);
							var sql = "[" + tableName + "].[" + displayColumn + "]";
							// A comma after the first character means several display columns.
							// Their values are joined with ' - ', and a NULL column contributes an
							// empty string rather than nulling the whole concatenation. Example:
							// "Code,Name" on table Site gives ifnull([Site].[Code], '') ||
							// ifnull(' - ' || [Site].[Name], ''), so a row whose Name is NULL
							// displays just its code.
							if (!string.IsNullOrEmpty(displayColumn) && displayColumn.IndexOf(",", StringComparison.Ordinal) > 0)
							{
								var columns = displayColumn.Split(',');
								sql = "";
								for (var i = 0; i < columns.Length; i++)
								{
									if (i == 0)
										sql = sql + "ifnull([" + tableName + "].[" + columns[i] + "], '')";
									else
										sql = sql + " || ifnull(' - ' || [" + tableName + "].[" + columns[i] + "], '')";
								}
							}

							var databaseFactory = Bootstrapper.Container.Resolve<IDatabaseFactory>();
							using (var connection = databaseFactory.GetConnection())
							{
								// A multi-select answer is a comma-separated list of ids. Each id
								// is looked up with its own query, and the texts are rejoined with
								// commas in the stored order. RemoveEmptyEntries drops empty
								// segments, so "a,,b" issues two queries.
								if (multiselect)
								{
									var texts = new List<string>();
									foreach (var id in answer.Value.ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
										texts.Add(connection.ExecuteScalar<string>("SELECT " + sql + " FROM [" + tableName + "] WHERE [Id] = @p1", id));
									return String.Join(",", texts);
								}
								// For a single selection, the whole stored value is bound as the
								// @p1 parameter rather than being concatenated into the SQL.
								var value = connection.ExecuteScalar<string>("SELECT " + sql + " FROM [" + tableName + "] WHERE [Id] = @p1", answer.Value);
								return value;
							}
						}

						// Options is a ';'-separated list of 'Text|Value' entries, and an entry
						// without '|' uses its text as its value. The first entry whose value
						// equals the answer's string returns its text. With no match, control
						// reaches the break and the raw value is returned. Example: "Yes|1;No|0"
						// with answer 0 gives "No".
						var options = clr.GetValueOrDefault("Options", "").Split(';');
						foreach (var option in options)
						{
							var optionParts = option.Split('|');
							var clrOption = new ClrObject();
							clrOption["Text"] = optionParts[0];
							clrOption["Value"] = optionParts.Length == 1 ? optionParts[0] : optionParts[1];
							if ((clrOption["Value"] == null ? null : clrOption["Value"].ToString()) == (answer.Value == null ? null : answer.Value.ToString()))
								return (clrOption["Text"] == null ? null : clrOption["Text"].ToString());
						}
					}
					break;
			}
			return (answer.Value == null ? null : answer.Value.ToString());
		}

		/// <summary>
		/// Configures model for the question's template by dispatching to exactly one builder. An
		/// unknown template, including null, falls back to a plain text box. Each builder writes
		/// the SetValue and GetValue delegates that the rest of the survey uses to move answers in
		/// and out of model.
		/// </summary>
		public static void GetControl(string template, SurveyAnswerModel model, ClrObject config)
		{
			switch (template)
			{
				case "Txt":
					// Only the Txt template reads IsEmailAddress. The flag is stored on the model
					// before the shared text-box builder runs.
					model["IsEmailAddress"] = config.GetValueOrDefault("IsEmailAddress", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
					QuestionTextBox(model);
					break;

				case "TxtA":
					QuestionTextArea(model, config);
					break;

				case "Chk":
					QuestionCheckBox(model);
					break;

				case "Num":
					QuestionNumeric(model, config);
					break;

				case "Sld":
					QuestionSlider(model, config);
					break;

				case "Rad":
				case "RadH":
				case "RadV":
					QuestionRadioButton(model, config);
					break;

				case "Date":
					QuestionDate(model, config);
					break;

				case "Time":
					QuestionTime(model, config);
					break;

				case "Link":
					// Templates that act as navigation or layout (Link, Repeat, Tabbed, Label,
					// Button) switch off SupportsDetailsButton before their builder runs.
					model.SupportsDetailsButton = false;
					QuestionLink(model, config);
					break;

				case "Location":
					QuestionLocation(model);
					break;

				case "Picture":
					QuestionPicture(model, config);
					break;

				case "Repeat":
					model.SupportsDetailsButton = false;
					QuestionRepeat(model, config);
					break;

				case "Tabbed":
					model.SupportsDetailsButton = false;
					// QuestionTabbed installs SetLabel, which is then called at once with the
					// model's own answer so the label and warning state are filled in before
					// display.
					QuestionTabbed(model);
					((Action<ClientSurveyAnswer>)model["SetLabel"])(model.answer);
					break;

				case "ListPicker":
					QuestionListPicker(model, config);
					break;

				case "Label":
					model.SupportsDetailsButton = false;
					QuestionLabel(model);
					break;

				case "Hidden":
					// A hidden question still stores and returns a value; only its visibility is
					// switched off.
					model.Visible = false;
					QuestionHidden(model);
					break;

				case "Button":
					model.SupportsDetailsButton = false;
					QuestionButton(model, config);
					break;

				case "Scan":
					QuestionScan(model, config);
					break;

				case "ButtonSet":
					QuestionButtonSet(model, config);
					break;

				default:
					QuestionTextBox(model);
					break;
			}
		}

		/// <summary>
		/// Builds a row of action buttons that holds no answer of its own. Each Options entry is
		/// 'Text|Action|Colour|Reset|ConfirmationMessage'. A colour is kept only if it is exactly
		/// seven characters starting with '#'. Reset is false unless it parses as a bool, and a
		/// blank action or message becomes null. Example: "Done|Finish|#00FF00|true|Sure?" gives a
		/// Done button with action Finish, colour #00FF00, Reset true and the confirmation text
		/// "Sure?".
		/// </summary>
		private static void QuestionButtonSet(SurveyAnswerModel model, ClrObject config)
		{
			model["Custom"] = true;
			model["ReadOnly"] = true;
			model["SetValue"] = NoOp;
			model["GetValue"] = GetNull;
			// With Orientation set to Auto or absent, buttons are stacked vertically on every
			// device except tablets. Any other setting gives vertical buttons only when it is
			// exactly "Vertical".
			if (((string)config["Orientation"] ?? "Auto") == "Auto")
				model["Vertical"] = !SurveyAnswerModel.DeviceType.IsTablet();
			else
				model["Vertical"] = ((string)config["Orientation"] == "Vertical");

			// The view passes a command parameter of the form 'action|clearAnswers|confirmation'.
			// A missing or unparsable second part means false, and a missing third part means no
			// confirmation. A null parameter becomes an empty action name.
			model["Click"] = (Action<object, object>)((sender, commandParameter) =>
			{
				var parameters =
					((string)commandParameter ?? string.Empty).Split('|');
				var actionName = parameters[0];
				bool clearAnswers;
				if (parameters.Length == 1 || !bool.TryParse(parameters[1], out clearAnswers))
					clearAnswers = (false);
				var confirmationMessage = (parameters.Length > 2) ? parameters[2] : null;
				model.Survey.CompleteWithAction(actionName, model, config, clearAnswers, confirmationMessage);
			});

			model.Options = new ObservableCollection<ClrObject>();

			// Split always yields at least one entry, so an empty Options setting still adds one
			// button, with empty text.
			var options = config.GetValueOrDefault("Options", "").Split(';');
			foreach (var option in options)
			{
				var optionParts = option.Split('|').ToList();
				var text = optionParts[0];
				var action = (optionParts.Count > 1 && !string.IsNullOrEmpty(optionParts[1])) ? optionParts[1] : null;
				string colour = null;
				if (optionParts.Count > 2 && !string.IsNullOrEmpty(optionParts[2]) && optionParts[2].Length == 7 && optionParts[2].StartsWith("#"))
					colour = optionParts[2];
				bool reset;
				if (optionParts.Count < 4 || !bool.TryParse(optionParts[3], out reset))
					reset = false;
				var confirmationMessage = (optionParts.Count > 4 && !string.IsNullOrEmpty(optionParts[4])) ? optionParts[4] : null;
				model.Options.Add(new ClrObject { ["Text"] = text, ["Action"] = action, ["Colour"] = colour, ["Reset"] = reset, ["ConfirmationMessage"] = confirmationMessage });
			}
		}

		/// <summary>
		/// Captures a value from an NFC read or a barcode scan, and both paths go through SetValue.
		/// SetValue accepts the value only when ScanMatch is unset or equals it ignoring case. A
		/// non-matching scan therefore leaves the previous value in place.
		/// </summary>
		private static void QuestionScan(SurveyAnswerModel model, ClrObject config)
		{
			var matchValue = config.GetValueOrDefault("ScanMatch", (string)null);
			model.NfcAction = delegate (string data)
			{
				if (!string.IsNullOrWhiteSpace(data))
					((Action<string>)model["SetValue"])(data);
			};
			model["Click"] = (Action<object, object>)((o, action) =>
			{
				// Only the first capture result's text is used. A null capture, a null first
				// result or a null text is ignored.
				Bootstrapper.Container.Resolve<IProximityService>().CaptureBarcode(capture =>
				{
					if (capture != null && capture[0] != null && capture[0].Text != null)
						((Action<string>)model["SetValue"])(capture[0].Text);
				}, null, "Quirc", null);
			});

			model["SetValue"] = (Action<string>)((string value) =>
			{
				// Example: with ScanMatch "GATE1", scanning "gate1" stores "gate1" exactly as
				// scanned, while "GATE2" is dropped. Whitespace-only input that passes the check
				// is stored as null.
				if (string.IsNullOrEmpty(matchValue) || matchValue.Equals(value, StringComparison.CurrentCultureIgnoreCase))
					model.Value = (string.IsNullOrWhiteSpace(value)) ? null : value;
			});
			model["GetValue"] = new Func<object>(() =>
			{
				if (model.Value == null)
					return null;
				return model.Value.ToString();
			});
		}

		/// <summary>
		/// A single button that asks the survey to complete with the configured ButtonAction. If
		/// the setting is missing, a null action is passed.
		/// </summary>
		private static void QuestionButton(SurveyAnswerModel model, ClrObject config)
		{
			model["Custom"] = true;
			var action = config.GetValueOrDefault("ButtonAction", (string)null);
			model["Click"] = (Action)delegate ()
			{
				model.Survey.CompleteWithAction(action, model, config);
			};
			model["SetValue"] = NoOp;
			model["GetValue"] = GetNull;
		}

		/// <summary>
		/// Stores whatever string arrives, including empty or whitespace-only text, unlike the text
		/// box, which maps blanks to null. GetValue returns the value's string form.
		/// </summary>
		private static void QuestionHidden(SurveyAnswerModel model)
		{
			model["SetValue"] = (Action<string>)((string value) =>
			{
				model.Value = value;
			});
			model["GetValue"] = new Func<object>(() =>
			{
				if (model.Value == null)
					return null;
				return model.Value.ToString();
			});
		}

		/// <summary>
		/// Display-only: the label sits on top, the control is read-only and no value is stored.
		/// </summary>
		private static void QuestionLabel(SurveyAnswerModel model)
		{
			model["LabelOnTop"] = true;
			model["ReadOnly"] = true;
			model["SetValue"] = NoOp;
			model["GetValue"] = GetNull;
		}

		/// <summary>
		/// Builds a single- or multi-select picker. When TableName and DisplayColumn are both set,
		/// options come from that table, filtered by relations to sibling answers and by Filter
		/// rules, and they reload when those siblings change. Otherwise options come from the
		/// static Options string. Values are option values (row Ids for tables) joined by commas.
		/// Tables with more than 100 matching rows are not loaded; they are shown through the
		/// script DataList view instead.
		/// </summary>
		private static void QuestionListPicker(SurveyAnswerModel model, ClrObject config)
		{
			// Created lazily further down and then reused, so every watched sibling answer gets
			// the same handler instance.
			Action<string> reloadOnRelationChange = null;

			model["TableName"] = SanitiseIdentifier(config.GetValueOrDefault("TableName", ""));
			model["DisplayColumn"] = SanitiseIdentifier(config.GetValueOrDefault("DisplayColumn", ""));
			model.IsDataBound = !String.IsNullOrWhiteSpace((string)model["TableName"]) &&
								!String.IsNullOrWhiteSpace((string)model["DisplayColumn"]);
			var multiselect = config.GetValueOrDefault("Multiselect", "False").Equals("true", StringComparison.OrdinalIgnoreCase);
			if (String.IsNullOrWhiteSpace((string)model["EmptyMessage"]))
				model["EmptyMessage"] = "Please Select";
			model["SortColumn"] = config.GetValueOrDefault("SortColumn", "");
			model["Relations"] = config.GetValueOrDefault("Relations", "");
			model["LinkedRelations"] = config.GetValueOrDefault("LinkedRelations", "");

			model.Options = new ObservableCollection<ClrObject>();
			model.SelectedOptions = new ObservableCollection<ClrObject>();
			model["ListPickerStyleString"] = "Auto";
			model["IsMultiselect"] = multiselect;
			model["SelectSingleItem"] = config.GetValueOrDefault("SelectSingleItem", "false").Equals("true", StringComparison.OrdinalIgnoreCase);

			// Pairs of 'QuestionName|Property'. After a selection, each named question receives
			// the selected items' Property values. Entries without exactly one '|' are skipped.
			// The model's ChildQuestions entry is set only when the setting exists, but the local
			// list is always used.
			var childQuestions = new List<Tuple<string, string>>();
			var parameters = config.GetValueOrDefault("ChildQuestions", (string)null);
			if (parameters != null)
			{
				foreach (var parameter in parameters.Split(';'))
				{
					var nameValue = parameter.Split('|');
					if (nameValue.Length == 2)
						childQuestions.Add(new Tuple<string, string>(nameValue[0], nameValue[1]));
				}

				model["ChildQuestions"] = childQuestions;
			}

			if (!String.IsNullOrEmpty((string)model["DisplayColumn"]))
			{
				var sql = "[" + model["TableName"] + "].[" + model["DisplayColumn"] + "]";
				// Several comma-separated display columns produce the same text in two ways.
				// DisplayColumnFunc joins the entity's non-null fields with ' - ' in memory, and
				// the SQL expression does the same in the database for the large-list view.
				// Example: Code "A1" with Name null gives "A1" both ways. The first column becomes
				// the sort column unless SortColumn was configured.
				if (((string)model["DisplayColumn"]).IndexOf(",", StringComparison.Ordinal) > 0)
				{
					var columns = ((string)model["DisplayColumn"]).Split(',');
					model["DisplayColumnFunc"] = (Func<EntityStub, string>)(e =>
					{
						var value = "";
						for (var i = 0; i < columns.Length; i++)
						{
							if (e[columns[i]] != null)
							{
								if (value != "")
									value += " - ";
								value += e[columns[i]];
							}
						}
						return value;
					});
					sql = "";
					for (var i = 0; i < columns.Length; i++)
					{
						if (i == 0)
							sql = sql + "ifnull([" + model["TableName"] + "].[" + columns[i] + "], '')";
						else
							sql = sql + " || ifnull(' - ' || [" + model["TableName"] + "].[" + columns[i] + "], '')";
					}
					if (String.IsNullOrWhiteSpace((string)model["SortColumn"]))
						model["SortColumn"] = columns[0];
				}
				// A single display column doubles as the sort column when none is configured.
				if (String.IsNullOrWhiteSpace((string)model["SortColumn"]))
					model["SortColumn"] = model["DisplayColumn"];

				// DisplayColumnSql is stored as a function that returns the captured expression.
				// It exists only when a display column is configured.
				model["DisplayColumnSql"] = (Func<string>)(() => sql);
			}

			if (model.IsDataBound)
			{
				// Filter holds ';'-separated 'Column|Operator|Value' triples; entries that are not
				// exactly three parts are skipped. The operators are =, <>, <, >, contains, empty
				// and not empty, and any other operator adds no condition. Example:
				// "Status|=|Open;Name|contains|North" limits rows to Status equal to Open and Name
				// LIKE '%North%'.
				var filters = new List<Tuple<string, string, string>>();
				var filterParameters = config.GetValueOrDefault("Filter", (string)null);
				if (filterParameters != null)
				{
					foreach (var parameter in filterParameters.Split(';'))
					{
						var parts = parameter.Split('|');
						if (parts.Length == 3)
							filters.Add(new Tuple<string, string, string>(parts[0], parts[1], parts[2]));
					}
				}

				// Adds every restriction to a query on TableName. It is applied to the count
				// query, the list query and the large-list DataList query, so all three see the
				// same rows. A Relations entry 'Column|SiblingQuestion' requires Column to equal
				// that sibling's value, or to be NULL when the value is null or empty. A null
				// model value on the sibling falls back to the value stored in its answer.
				model["ApplyRelations"] = (Action<DBSelectQuery>)(query =>
				{
					var relations = (string)model["Relations"];
					if (!string.IsNullOrWhiteSpace(relations))
					{
						foreach (var parameter in relations.Split(';'))
						{
							var parts = parameter.Split('|');
							if (parts.Length == 2)
							{
								var modelArg = model.GetAnswerByQuestionName(parts[1], model.Siblings);
								if (modelArg != null)
								{
									var value = modelArg.Value ?? modelArg.answer.Value;
									if (value == null || ((value as String) == String.Empty))
										query.Where(DBField.Field((string)model["TableName"], parts[0]), Compare.Is, DBParam.ParamWithValue(null));
									else
										query.Where(DBField.Field((string)model["TableName"], parts[0]), Compare.Equal, DBParam.ParamWithValue(value));
								}
							}
						}
					}

					// A LinkedRelations entry 'JoinTable|JoinColumn|FilterColumn|SiblingQuestion'
					// joins JoinTable where JoinColumn equals TableName.Id, then requires
					// JoinTable.FilterColumn to equal the sibling's value (NULL when it is empty).
					// Unlike Relations, this uses only the sibling model's current Value. Example:
					// "SiteUser|SiteId|UserId|Inspector" keeps only rows linked to the selected
					// inspector.
					relations = (string)model["LinkedRelations"];
					if (!string.IsNullOrWhiteSpace(relations))
					{
						foreach (var parameter in relations.Split(';'))
						{
							var parts = parameter.Split('|');
							if (parts.Length == 4)
							{
								var modelArg = model.GetAnswerByQuestionName(parts[3], model.Siblings);
								if (modelArg != null)
								{
									query.InnerJoin(parts[0]).On(DBField.Field((string)model["TableName"], "Id"), Compare.Equal,
										DBField.Field(parts[0], parts[1]));
									var value = modelArg.Value;
									if (value == null || ((value as String) == String.Empty))
										query.Where(DBField.Field(parts[0], parts[2]), Compare.Is, DBParam.ParamWithValue(null));
									else
										query.Where(DBField.Field(parts[0], parts[2]), Compare.Equal, DBParam.ParamWithValue(value));
								}
							}
						}
					}
					if (filters.Count > 0)
					{
						foreach (var filter in filters)
						{
							var field = DBField.Field((string)model["TableName"], filter.Item1);
							switch (filter.Item2)
							{
								case "=":
									query.Where(field, Compare.Equal, DBParam.ParamWithValue(filter.Item3));
									break;

								case "<>":
									query.Where(field, Compare.NotEqual, DBParam.ParamWithValue(filter.Item3));
									break;

								case "<":
									query.Where(field, Compare.LessThan, DBParam.ParamWithValue(filter.Item3));
									break;

								case ">":
									query.Where(field, Compare.GreaterThan, DBParam.ParamWithValue(filter.Item3));
									break;

								case "contains":
									query.Where(field, Compare.Like, DBParam.ParamWithValue("%" + filter.Item3 + "%"));
									break;

								case "empty":
									query.Where(field, Compare.Is, DBParam.ParamWithValue(null));
									break;

								case "not empty":
									query.Where(field, Compare.IsNot, DBParam.ParamWithValue(null));
									break;
							}
						}
					}
				});
			}

			model["SelectionMode"] = multiselect ? "Multiple" : "Single";

			// Reloads the options of a data-bound picker. It first counts matching rows, using the
			// same customer and user scoping and relations as the list. More than 100 rows sets
			// LargeList and leaves Options empty; otherwise every row is loaded, sorted by
			// SortColumn. With clearSelection true, a value not found among the loaded Ids is
			// cleared through SetValue(null). In the large-list case nothing is loaded, so found
			// stays false and such a reload clears the value.
			Action<bool> setEntitiesForDataListPicker = (clearSelection) =>
			{
				var databaseFactory = Bootstrapper.Container.Resolve<IDatabaseFactory>();
				using (var connection = databaseFactory.GetConnection())
				{
					var repositoryContext = Bootstrapper.Container.Resolve<IRepositoryContext>();

					var countStatement = DBQuery.Select().Count().From((string)model["TableName"]);
					repositoryContext.TryApply(countStatement, (string)model["TableName"], model.Survey.CustomerId, model._userId);
					((Action<DBSelectQuery>)model["ApplyRelations"])(countStatement);
					var largeList = connection.ExecuteScalarInt(countStatement) > 100;
					model["LargeList"] = largeList;

					var options = new ObservableCollection<ClrObject>();
					var found = false;
					if (!largeList)
					{
						var query = Bootstrapper.Container.Resolve<IEntityRepository>().GetQueryForTable((string)model["TableName"]);
						repositoryContext.TryApply(query, (string)model["TableName"], model.Survey.CustomerId, model._userId);
						((Action<DBSelectQuery>)model["ApplyRelations"])(query);
						query.OrderBy((string)model["TableName"], (string)model["SortColumn"]);
						var entities = connection.ExecuteEntities(query);
						for (var i = 0; i < entities.Count; i++)
						{
							var entity = entities[i];
							var option = new ClrObject(false);
							option["Text"] = model["DisplayColumnFunc"] != null ? ((Func<EntityStub, string>)model["DisplayColumnFunc"])(entity) : entity[(string)model["DisplayColumn"]];
							option["Value"] = (entity["Id"]).ToString();

							if (!found && model.Value != null && entity["Id"].ToString() == model.Value.ToString())
								found = true;

							// Each child question's property is copied from the row onto the
							// option, so SelectionChanged can hand it to that child without
							// another query.
							if (childQuestions.Count > 0)
							{
								foreach (var question in childQuestions)
								{
									if (!option.HasValue(question.Item2))
										option[question.Item2] = entity[question.Item2];
								}
							}

							options.Add(option);
							option.DisableEvents = false;
						}
					}
					model.Options = options;
					model["ListPickerStyleString"] = largeList ? "Multiselect" : "Auto";
					if (clearSelection && !found)
					{
						if (model["SetValue"] != null)
							((Action<string>)model["SetValue"])(null);
					}
				}
			};

			model["SetEntitiesForDataListPicker"] = setEntitiesForDataListPicker;

			if (model.IsDataBound)
			{
				// Collects the sibling question names used by Relations (second part) and
				// LinkedRelations (fourth part). Whenever any of those answers' Value changes, the
				// list reloads with clearSelection true. The first load passes false and keeps the
				// existing value.
				var valueColumns = new List<string>();
				var relations = (string)model["Relations"];
				if (!string.IsNullOrWhiteSpace(relations))
				{
					foreach (var parameter in relations.Split(';'))
					{
						var parts = parameter.Split('|');
						if (parts.Length == 2)
						{
							valueColumns.Add(parts[1]);
						}
					}
				}

				relations = (string)model["LinkedRelations"];
				if (!string.IsNullOrWhiteSpace(relations))
				{
					foreach (var parameter in relations.Split(';'))
					{
						var parts = parameter.Split('|');
						if (parts.Length == 4)
						{
							valueColumns.Add(parts[3]);
						}
					}
				}

				if (valueColumns.Count > 0)
				{
					for (var j = 0; j < valueColumns.Count; j++)
					{
						var answer = model.GetAnswerByQuestionName(valueColumns[j], model.Siblings);
						if (answer != null)
							answer.AddPropertyChangedClrHandler("Value", reloadOnRelationChange ?? (reloadOnRelationChange = propertyName =>
							{
								((Action<bool>)model["SetEntitiesForDataListPicker"])(true);
							}));
					}
				}

				((Action<bool>)model["SetEntitiesForDataListPicker"])(false);
			}
			else
			{
				// Static options use the same 'Text|Value' format as the display lookup. An entry
				// without '|' uses its text as both text and value.
				var options = config.GetValueOrDefault("Options", "").Split(';');
				foreach (var option in options)
				{
					var optionParts = option.Split('|');
					var clrOption = new ClrObject();
					clrOption["Text"] = optionParts[0];
					clrOption["Value"] = optionParts.Length == 1 ? optionParts[0] : optionParts[1];
					model.Options.Add(clrOption);
				}
			}

			// Rebuilds the value from the event arguments, whose AddedItems and RemovedItems
			// arrays are read by reflection. The current SelectedOptions minus removed values come
			// first, followed by added values not already present. Example: with A and B selected,
			// B removed and C added, the value becomes "A,C". An empty result stores null. For
			// data-bound pickers, child questions are then filled from the kept option objects.
			model["SelectionChanged"] = (Action<object, object>)((sender, args) =>
			{
				var values = new List<string>();
				var list = new List<ClrObject>();
				for (var i = 0; i < model.SelectedOptions.Count; i++)
				{
					var ignore = false;
					var value = (string)model.SelectedOptions[i]["Value"];
					var items = (object[])args.GetType().GetProperty("RemovedItems", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).GetValue(args, null);
					for (var j = 0; j < items.Length; j++)
					{
						if (items[j] != null && (string)((ClrObject)items[j])["Value"] == value)
						{
							ignore = true;
						}
					}
					if (!ignore)
					{
						values.Add(value);
						list.Add(model.SelectedOptions[i]);
					}
				}

				var newItems = (object[])args.GetType().GetProperty("AddedItems", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).GetValue(args, null);
				for (var i = 0; i < newItems.Length; i++)
				{
					if (newItems[i] != null)
					{
						var value = (string)((ClrObject)newItems[i])["Value"];
						if (values.IndexOf(value) < 0)
						{
							values.Add(value);
							list.Add((ClrObject)newItems[i]);
						}
					}
				}

				var stringValue = String.Join(",", values);
				model.Value = stringValue == "" ? null : stringValue;

				if (model.IsDataBound)
				{
					PopulateChildQuestions(model, childQuestions, null, list);
				}

				model.Redraw = true;
			});

			// For large lists, the platform flyout is cancelled by setting the args' Cancel
			// property through reflection. The script function DataList.Show is called instead
			// with the table, the SQL display expression, the filter and sort columns, the
			// relation restrictions and the current selection. Its selectCallback joins the chosen
			// items' Value fields with commas and stores them through SetValue.
			model["FlyoutOpening"] = (Action<object, object>)((source, args) =>
			{
				if (((bool?)model["LargeList"]).GetValueOrDefault(false))
				{
					args.GetType().GetProperty("Cancel", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
						.SetValue(args, true, null);
					var dataListEntity = new ClrObject();
					dataListEntity["name"] = model.Label;
					dataListEntity["title"] = model.Label;
					dataListEntity["subTitle"] = model["SecondaryTitle"];
					dataListEntity["table"] = model["TableName"];
					dataListEntity["keyField"] = "Id";
					dataListEntity["nameField"] = model["DisplayColumnSql"];
					dataListEntity["filterFields"] = model["DisplayColumn"];
					dataListEntity["orderFields"] = model["SortColumn"];
					dataListEntity["applyQuery"] =
						(Action<DBSelectQuery, object>)((queryArg, modelArg) => { ((Action<DBSelectQuery>)model["ApplyRelations"])(queryArg); });
					dataListEntity["isMultiSelect"] = multiselect;
					dataListEntity["selection"] = model.Value;
					dataListEntity["selectCallback"] = (Action<object>)((data) =>
					{
						var items = (data as IEnumerable<object>) ?? new List<object>();
						var newData = string.Join(",", items.Select(o => ((ClrObject)o)["Value"]));
						((Action<string>)model["SetValue"])(newData);
					});

					var scriptEngine = Bootstrapper.Container.Resolve<ISnippetRepository>().GetScriptEngine();
					scriptEngine.CallFunction("DataList.Show", dataListEntity);
				}
			});

			// Applies a stored or chosen value. For data-bound pickers, a non-null value is first
			// normalised by SanitiseValues. If non-empty input comes back as nothing, it is
			// ignored and the old selection stays. Each option whose Value appears in the list is
			// then marked selected and its text collected. Each match consumes one occurrence from
			// the list, so duplicates match only once per option.
			model["SetValue"] = (Action<string>)((value) =>
			{
				if (value != null && model.IsDataBound)
				{
					var previousValue = value;
					value = SanitiseValues(model, value, multiselect);
					if (!string.IsNullOrEmpty(previousValue) && value == null)
						return;
				}

				model.SelectedOptions.Clear();

				// SelectionBoxText shows the raw comma-separated value rather than option texts,
				// or EmptyMessage when the value is null.
				model["SelectionBoxText"] = value ?? model["EmptyMessage"];

				if (string.IsNullOrWhiteSpace(value))
				{
					model["Text"] = model["EmptyMessage"];
					model.ValueText = model.Value = value;
					return;
				}

				var values = value.Split(',').ToList();

				var valueTexts = new List<string>();
				for (var i = 0; i < model.Options.Count; i++)
				{
					var index = values.IndexOf((string)model.Options[i]["Value"]);
					if (index >= 0)
					{
						model.Options[i]["IsSelected"] = true;
						model.SelectedOptions.Add(model.Options[i]);
						valueTexts.Add((string)model.Options[i]["Text"]);
						values.RemoveAt(index);
					}
					else
						model.Options[i]["IsSelected"] = false;
				}

				// For a data-bound large list, no options were loaded, so the leftover values are
				// fetched one by one from the repository. The option list is then replaced by just
				// these selected rows, and a missing row shows its id as its text.
				if (values.Count > 0)
				{
					if (((bool?)model["LargeList"]).GetValueOrDefault(false) && model.IsDataBound)
					{
						model.Options.Clear();
						foreach (var valueArg in values)
						{
							var entity = Bootstrapper.Container.Resolve<IClientSurveyRepository>().GetOptionEntity(model["TableName"].ToString(), Guid.Parse(valueArg), model.Survey.CustomerId);
							var option = new ClrObject();
							option["IsSelected"] = true;
							if (entity == null)
							{
								option["Text"] = valueArg;
								option["Value"] = valueArg;
							}
							else
							{
								option["Text"] = model["DisplayColumnFunc"] != null ? ((Func<EntityStub, string>)model["DisplayColumnFunc"])(entity) : entity[(string)model["DisplayColumn"]];
								option["Value"] = (entity["Id"]).ToString();
							}
							model.Options.Add(option);
							model.SelectedOptions.Add(option);
						}
					}
				}

				// Text and ValueText hold the comma-joined texts of the options matched in the
				// loop above.
				model["Text"] = model.ValueText = String.Join(",", valueTexts);
				model.Value = value;
			});
			model["GetValue"] = new Func<object>(() =>
			{
				return model.Value;
			});
		}

		/// <summary>
		/// Normalises a picker value into comma-separated option values. A part that parses as a
		/// GUID is kept as is, and any other part is matched case-sensitively against trimmed
		/// option texts. If any part matches neither, the whole input is lowercased and every
		/// option whose lowercased text occurs inside it is taken instead. An empty result becomes
		/// null. An exception returns value as it stood at that point.
		/// </summary>
		private static string SanitiseValues(SurveyAnswerModel model, string value, bool multiselect)
		{
			try
			{
				var sanitised = new List<string>();

				var values = multiselect ? value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new[] { value };
				var unmatchedValueFound = false;
				foreach (var text in values)
				{
					Guid temp;
					if (Guid.TryParse(text, out temp))
						sanitised.Add(text);
					else
					{
						// Check the options to see if this is the text for any of them
						var optionEntity = model.Options.FirstOrDefault(o => (o["Text"] ?? "").ToString().Trim() == text.Trim());
						if (optionEntity != null)
						{
							sanitised.Add(optionEntity["Value"].ToString());
						}
						else
							unmatchedValueFound = true;
					}
				}

				// Example: with options "North Site" and "South Site", the multi-select input
				// "north site, East" matches neither part, because the text comparison is
				// case-sensitive. The fallback then searches "north site, east" and keeps only the
				// North option's value.
				if (unmatchedValueFound)
				{
					sanitised.Clear();
					value = value.Trim().ToLowerInvariant();

					foreach (var option in model.Options)
					{
						var text = (option["Text"] ?? string.Empty).ToString().ToLowerInvariant().Trim();
						if (value.Contains(text))
							sanitised.Add(option["Value"].ToString());
					}
				}

				value = String.Join(",", sanitised);
				if (value == string.Empty)
					value = null;
			}
			catch
			{
			}

			return value;
		}

		/// <summary>
		/// Removes every ']' so a configured name cannot close the bracket quoting it is placed in.
		/// A null name stays null.
		/// </summary>
		private static string SanitiseIdentifier(string name)
		{
			return name?.Replace("]", string.Empty);
		}

		/// <summary>
		/// For each 'question|property' pair, writes the selected items' property values,
		/// comma-joined, into the named question's model. An empty selection clears that model to
		/// null. Entities are used when allEntities is given; otherwise the option objects are
		/// used, and the one call in this class passes option objects. Child questions are looked
		/// up with a null scope, unlike relation lookups, which search model.Siblings.
		/// </summary>
		private static void PopulateChildQuestions(SurveyAnswerModel model, List<Tuple<string, string>> childQuestions, List<EntityStub> allEntities, List<ClrObject> allClrObjects)
		{
			foreach (var question in childQuestions)
			{
				var questionName = question.Item1;
				var propertyName = question.Item2;
				var childModel = model.GetAnswerByQuestionName(questionName, null);
				if (childModel != null)
				{
					if (allEntities != null)
					{
						if (allEntities.Count == 0)
							childModel.Value = null;
						else
							childModel.Value = String.Join(",", allEntities.Select(item => item[propertyName]?.ToString()));
					}
					else
					{
						if (allClrObjects.Count == 0)
							childModel.Value = null;
						else
							childModel.Value = String.Join(",", allClrObjects.Select(item => item[propertyName]?.ToString()));
					}
				}
			}
		}

		/// <summary>
		/// A tab header that opens a nested survey view for its own answer and holds no value.
		/// </summary>
		private static void QuestionTabbed(SurveyAnswerModel model)
		{
			model["LabelWrap"] = "NoWrap";
			model["LabelMaxHeight"] = 75;
			model["Custom"] = true;
			model["HorizontalAlignment"] = "Stretch";
			model["Click"] = (Action)delegate ()
			{
				// When the survey carries a configuration override, a script snippet copies it
				// into SurveyView.Options before navigating.
				if (model.Survey.ConfigOverride != null)
				{
					var scriptEngine = Bootstrapper.Container.Resolve<ISnippetRepository>().GetScriptEngine();
					var optionFunction = scriptEngine.Run("return function(model) { SurveyView.Options = model.Survey.ConfigOverride; }");
					scriptEngine.CallFunction((JsFunction)optionFunction, model);
				}

				// NfcQuestion and NfcData are set by the repeater footer when an NFC read created
				// this section. They are passed on to the opened view.
				var nfcQuestion = (string)model["NfcQuestion"];
				var nfcData = (string)model["NfcData"];
				var navigationService = Bootstrapper.Container.Resolve<INavigationService>();
				navigationService.Navigate("Survey\\Views\\SurveyView", model.SurveyHeader.Id.ToString(), model.answer.Id.ToString(), nfcQuestion, nfcData);
			};
			// When the question has ScoringEnabled and the answer has a SectionScoringLabel, that
			// label is appended after a space. For example, "Kitchen" and "8/10" give "Kitchen
			// 8/10".
			model["SetLabel"] = (Action<ClientSurveyAnswer>)(answer =>
			{
				if (((bool?)model.answer.question["ScoringEnabled"]).GetValueOrDefault(false) && answer["SectionScoringLabel"] != null)
					model.Label = answer.Label + " " + ((EntityStub)answer)["SectionScoringLabel"];
				else
					model.Label = answer.Label;
				model.ShowWarning = answer.ShowWarning;
			});
			model["SetValue"] = NoOp;
			model["GetValue"] = GetNull;
		}

		/// <summary>
		/// Configures both kinds of repeater model: the footer, whose Click adds a new repeated
		/// section, and the per-item header, which gets Copy and Remove when its parent has
		/// sections. Neither kind holds an answer value.
		/// </summary>
		private static void QuestionRepeat(SurveyAnswerModel model, ClrObject config)
		{
			model["Custom"] = true;
			model["HorizontalAlignment"] = "Stretch";
			model["ShowTopButton"] = !model.Survey.IsReadOnly();
			model["ShowBottomButton"] = false;

			// A footer with NfcQuestion reacts to an NFC read by storing the data and clicking
			// itself, so the read creates a new item and places the data in that question.
			if (model.IsRepeatFooter)
			{
				var nfcQuestion = config.GetValueOrDefault("NfcQuestion", (string)null);
				if (!string.IsNullOrEmpty(nfcQuestion))
				{
					model["NfcQuestion"] = nfcQuestion;
					model.NfcAction = delegate (string data)
					{
						model["NfcData"] = data;
						((Action)model["Click"])();
					};
				}
				// Adds one repeated item. A page-size error stops the add, while a warning is
				// shown and the add continues. The item count is then checked against
				// MaxRepeaterItems, with a null LastChildIndex counting as 0.
				Action nextAction = delegate
				{
					var error = model.Survey.GetPageSizeError();
					if (error != null)
					{
						Bootstrapper.Resolve<IPageService>().ShowMessage(error);
						return;
					}

					var warning = model.Survey.GetPageSizeWarning();
					if (warning != null)
						Bootstrapper.Resolve<IPageService>().ShowMessage(warning);

					var scopeItem = model.ParentModel;
					if (scopeItem.LastChildIndex == null)
						scopeItem.LastChildIndex = 0;
					// Example: with MaxRepeaterItems 10, a LastChildIndex of 10 stops with
					// MaxPageSizeError. A value of 8 or 9 shows the MaxPageSizeWarning toast and
					// continues, since 10 × 0.8 = 8, and anything below 8 continues silently.
					if (scopeItem.LastChildIndex >= scopeItem.MaxRepeaterItems)
					{
						error = model.Survey.SurveyConfig.MaxPageSizeError;
						Bootstrapper.Resolve<IPageService>().ShowMessage(error);
						return;
					}
					else if (scopeItem.LastChildIndex >= (Convert.ToDecimal(scopeItem.MaxRepeaterItems) * 0.8M))
					{
						error = model.Survey.SurveyConfig.MaxPageSizeWarning;
						Bootstrapper.Resolve<INotificationService>().ShowToast(error);
					}
					// The index is incremented before CreateSubSection, so the new section gets
					// the next number. Answers are then created, indices renumbered and progress
					// recomputed on the grandparent's answer when there is one, otherwise on the
					// parent's.
					scopeItem.LastChildIndex = scopeItem.LastChildIndex + 1;
					var scopeItemSubSection = model.Survey.CreateSubSection(scopeItem, scopeItem.LastChildIndex, model);
					model.Survey.PopulateAnswers(scopeItem, scopeItemSubSection, null, model);
					model.Survey.UpdateChildIndices(scopeItem);
					model.ClientSurveyRepository.UpdateSectionProgress(model.ParentModel.ParentModel?.answer ?? model.ParentModel.answer);
					scopeItem.RaiseValueChanged();
					// NFC data goes into the named question in the new section. If that question
					// is not found there and the section starts with a Tabbed model, the data is
					// handed to that tab for when it opens. NfcData is then cleared, so a plain
					// click afterwards adds an empty item.
					if (model["NfcData"] != null && model["NfcQuestion"] != null)
					{
						var answer = model.GetAnswerByQuestionName((string)model["NfcQuestion"], scopeItemSubSection.models);
						if (answer == null && scopeItemSubSection.models.Count > 0 && scopeItemSubSection.models[0].answer.question.Template == "Tabbed")
						{
							scopeItemSubSection.models[0]["NfcQuestion"] = model["NfcQuestion"];
							scopeItemSubSection.models[0]["NfcData"] = model["NfcData"];
						}
						else if (answer != null)
							answer.Value = model["NfcData"];

						model["NfcData"] = null;
					}
					// After an add, the top button is hidden and the bottom one shown, the latter
					// only for editable surveys.
					model["ShowTopButton"] = false;
					model["ShowBottomButton"] = !model.Survey.IsReadOnly();

					// Jump to new section on click if it's the only one.
					if (scopeItemSubSection.models.Count == 1)
					{
						var action = scopeItemSubSection.models[0]["Click"] as Action;
						if (action != null)
							action();
					}
				};
				model["Click"] = nextAction;
			}
			else
			{
				model["ShowLine"] = false;
			}

			model["SetValue"] = NoOp;
			model["GetValue"] = GetNull;

			if (model.ParentModel != null && model.ParentModel.sections != null)
			{
				// Removes this item's section from the parent, deletes each of its answers from
				// the repository, clears the section and renumbers the remaining sections.
				// LastChildIndex is reset to the remaining section count. For example, removing
				// one of three sections leaves 2, so the next add is numbered 3.
				Action removeAction = delegate
				{
					var section = model.SectionModel;
					model.ParentModel.sections.Remove(section);
					for (var i = 0; i < section.models.Count; i++)
					{
						model.ClientSurveyRepository.DeleteAnswer(section.models[i].answer);
					}
					var scopeItem = model.ParentModel;
					var survey = model.Survey;
					var clientSurveyRepository = model.ClientSurveyRepository;
					var answer = scopeItem.ParentModel?.answer ?? scopeItem.answer;
					survey.ClearSubSection(section, model);
					survey.UpdateChildIndices(scopeItem);

					clientSurveyRepository.UpdateSectionProgress(answer);
					scopeItem.LastChildIndex = scopeItem.sections.Count;
					scopeItem.RaiseValueChanged();
				};

				// Works like the footer's add, but first duplicates this item's stored answers
				// into the new index with DuplicateRepeaterItem. It then builds the section for
				// that index through the parent's RepeaterFooterModel and passes the index to
				// PopulateAnswers.
				model["Copy"] = model.Copy = delegate
				{
					var error = model.Survey.GetPageSizeError();
					if (error != null)
					{
						Bootstrapper.Resolve<IPageService>().ShowMessage(error);
						return;
					}

					var warning = model.Survey.GetPageSizeWarning();
					if (warning != null)
						Bootstrapper.Resolve<IPageService>().ShowMessage(warning);

					var scopeItem = model.ParentModel;
					if (scopeItem.LastChildIndex >= scopeItem.MaxRepeaterItems)
					{
						error = model.Survey.SurveyConfig.MaxPageSizeError;
						Bootstrapper.Resolve<IPageService>().ShowMessage(error);
						return;
					}
					else if (scopeItem.LastChildIndex >= (Convert.ToDecimal(scopeItem.MaxRepeaterItems) * 0.8M))
					{
						error = model.Survey.SurveyConfig.MaxPageSizeWarning;
						Bootstrapper.Resolve<INotificationService>().ShowToast(error);
					}

					scopeItem.LastChildIndex = scopeItem.LastChildIndex + 1;
					model.ClientSurveyRepository.DuplicateRepeaterItem(model._userId, scopeItem.answer.Id, model.SectionModel.RepeatableItemIndex.Value,
						scopeItem.LastChildIndex.Value);
					var scopeItemSubSection = model.Survey.CreateSubSection(scopeItem, scopeItem.LastChildIndex, model.ParentModel.RepeaterFooterModel);
					model.Survey.PopulateAnswers(scopeItem, scopeItemSubSection, scopeItem.LastChildIndex, model.ParentModel.RepeaterFooterModel);
					model.Survey.UpdateChildIndices(scopeItem);
					model.ClientSurveyRepository.UpdateSectionProgress(model.ParentModel.ParentModel?.answer ?? model.ParentModel.answer);
					scopeItem.RaiseValueChanged();

					// Jump to new section on click if it's the only one.
					if (scopeItemSubSection.models.Count == 1)
					{
						var action = scopeItemSubSection.models[0]["Click"] as Action;
						if (action != null)
							action();
					}
				};
				// On phones the item is removed immediately. Other devices ask for confirmation
				// and, after Yes, run the removal through the dispatcher.
				model["Remove"] = (Action)delegate
				{
					if (SurveyAnswerModel.DeviceType.HasFlag(SyncDeviceType.Phone))
					{
						removeAction();
						return;
					}

					Bootstrapper.Container.Resolve<IPageService>().ShowMessage("Answer will be deleted, continue?",
						"Delete Answer", MessageBoxButton.YesNo, result =>
						{
							if (!result)
								return;

							Bootstrapper.Container.Resolve<IDispatcherService>().BeginInvoke(removeAction);
						});
				};
			}
		}

		/// <summary>
		/// Holds a signature, sketch or photo. The Type setting picks the button text and icon. Any
		/// type other than Signature or Sketch is treated as a photo, which also enables picking
		/// from the library.
		/// </summary>
		private static void QuestionPicture(SurveyAnswerModel model, ClrObject config)
		{
			var type = model["Type"] = config.GetValueOrDefault("Type", "Signature");
			var isPhoto = false;
			switch (type as string)
			{
				case "Signature":
					model["ButtonText"] = "Sign";
					model["Icon"] = '\uEAB0';
					break;

				case "Sketch":
					model["ButtonText"] = "Draw";
					model["Icon"] = '\uEAB6';
					break;

				default:
					model["ButtonText"] = "Take Photo";
					model["Icon"] = '\uE97A';
					isPhoto = true;
					break;
			}

			var scriptEngine = Bootstrapper.Container.Resolve<ISnippetRepository>().GetScriptEngine();

			model["Click"] = (Action<object, object>)((o, action) =>
			{
				// With QuickPhoto on and no picture yet, Click goes straight to the camera at the
				// script's CustomerConfig.PictureSize. Otherwise the script PictureView opens with
				// the current picture, and its result is stored through SetValue only when the
				// model is not read-only.
				if (model.Value == null && "true".Equals(config.GetValueOrDefault("QuickPhoto", "false"), StringComparison.OrdinalIgnoreCase))
				{
					Bootstrapper.Resolve<ICameraService>().TakePicture((image, thumbnail) =>
					{
						if (image == null) return;
						model.Thumbnail = thumbnail.GetBinary();
						((Action<object>)model["SetValue"])(image);
					}, () =>
					{
						return;
					}, (string)scriptEngine.CallFunction((JsFunction)scriptEngine.Run("return function() { return CustomerConfig.PictureSize; }")));
					return;
				}

				var arg = new ClrObject
				{
					["picture"] = model.Value,
					["onComplete"] = (Action<object, object>)((image, thumbnail) =>
					{
						if (model.IsReadOnly == false)
						{
							// The returned thumbnail is wrapped in an EntityBinaryHolder when it
							// is not one already, so GetBinary can be called on it.
							if (!(thumbnail is EntityBinaryHolder))
								thumbnail = new EntityBinaryHolder(thumbnail);
							model.Thumbnail = ((EntityBinaryHolder)thumbnail).GetBinary();
							((Action<object>)model["SetValue"])(image);
						}
					}),
					["isReadOnly"] = model.IsReadOnly,
					["title"] = model["Type"],
					["type"] = model["Type"],
					["squareThumbnail"] = ((string)model["Type"] != "Signature"),
					["showDelete"] = false,
				};
				scriptEngine.CallFunction("PictureView.Show", arg);
			});

			// Asks before removing. On Yes, the thumbnail is dropped and the value cleared through
			// SetValue, which also resets the button visibility.
			model["Remove"] = (Action)delegate ()
			{
				Bootstrapper.Resolve<IPageService>().ShowMessage("Remove picture from the audit?", "Remove Picture", MessageBoxButton.YesNo, result =>
				{
					if (result)
					{
						model.Thumbnail = null;
						((Action<object>)model["SetValue"])(null);
					}
				});
			};
			model["Upload"] = (Action)delegate ()
			{
				Bootstrapper.Resolve<ICameraService>().PickFromLibrary((image, thumbnail) =>
				{
					if (image == null)
						return;
					model.Thumbnail = thumbnail.GetBinary();
					((Action<object>)model["SetValue"])(image);
				}, () =>
				{
					return;
				}, (string)scriptEngine.CallFunction((JsFunction)scriptEngine.Run("return function() { return CustomerConfig.PictureSize; }")));
			};
			// Recomputes the buttons from the value. A missing picture shows the capture button
			// when the model is editable, and the library button shows for editable photo types.
			// ValueText is "Picture" only when a picture exists.
			model["SetValue"] = (Action<object>)((value) =>
			{
				var noPicture = (value == null);
				var canModify = (model.IsReadOnly == false);
				model["PictureExists"] = !noPicture;
				model["ShowPhoto"] = canModify && noPicture;
				model["ShowLibrary"] = canModify && isPhoto;
				model.ValueText = (noPicture ? null : "Picture");
				model.Value = value;
			});
			model["GetValue"] = (Func<object>)(() =>
			{
				return model.Value;
			});
		}

		/// <summary>
		/// Stores a position as 'latitude|longitude|timestamp', with the timestamp formatted as
		/// yyyy-MM-dd HH:mm:ss, and shows each coordinate to three decimals.
		/// </summary>
		private static void QuestionLocation(SurveyAnswerModel model)
		{
			model["Lat"] = "Lat: -";
			model["Lon"] = "Lon: -";
			model["Click"] = (Action)delegate ()
			{
				var geoPosition = Bootstrapper.Container.Resolve<IGeoLocationService>().CurrentPosition;
				if (geoPosition != null)
					((Action<string>)model["SetValue"])(geoPosition.Latitude + "|" + geoPosition.Longitude + "|" + geoPosition.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
				else
					Bootstrapper.Resolve<INotificationService>().ShowToast("Location service is unavailable");
			};
			// Splits on '|' first, and on ',' when that gives fewer than two parts. Only values
			// with at least three parts are applied. Example: "51.50735|-0.12776|t" displays "Lat:
			// 51.507,Lon: -0.128". An empty string is treated as null.
			model["SetValue"] = (Action<string>)((value) =>
			{
				if (value == "")
					value = null;
				if (value != null)
				{
					var parts = value.Split('|');
					if (parts.Length < 2)
						parts = value.Split(',');
					if (parts.Length > 2)
					{
						var lat = decimal.Parse(parts[0]);
						var lon = decimal.Parse(parts[1]);
						model["Lat"] = "Lat: " + lat.ToString("#0.000");
						model["Lon"] = "Lon: " + lon.ToString("#0.000");
						// When this question is the template's coordinates question, the parsed
						// position is also copied onto the survey header's Latitude and Longitude.
						if (model.Survey.TemplateConfig != null && model.Survey.TemplateConfig.CoordinatesQuestionName == model.Name)
						{
							((EntityStub)model.SurveyHeader)["Latitude"] = lat;
							((EntityStub)model.SurveyHeader)["Longitude"] = lon;
						}
						model.ValueText = (string)model["Lat"] + "," + (string)model["Lon"];
						model.Value = value;
					}
				}
				model["ShowMapLink"] = (value != null);
			});
			model["GetValue"] = (Func<object>)(() =>
			{
				return model.Value as string;
			});
			// Reads the stored value by splitting on '|' only, then opens the map at that latitude
			// and longitude.
			model["ShowMap"] = (Action)delegate ()
			{
				var parts = ((string)model.Value).Split('|');
				var lat = double.Parse(parts[0]);
				var lon = double.Parse(parts[1]);
				var navigationService = Bootstrapper.Container.Resolve<INavigationService>();
				navigationService.NavigateToMap(lat, lon);
			};
		}

		/// <summary>
		/// A link that opens a stored document when DocumentId is set and is not Guid.Empty, and
		/// otherwise opens the configured URL.
		/// </summary>
		private static void QuestionLink(SurveyAnswerModel model, ClrObject config)
		{
			model["Custom"] = true;
			model["Url"] = config.GetValueOrDefault("Url", "");
			model["DocumentId"] = config.GetValueOrDefault("DocumentId", "");
			model["Click"] = (Action)delegate ()
			{
				try
				{
					if (model["DocumentId"] != null && (String)model["DocumentId"] != Guid.Empty.ToString() && (String)model["DocumentId"] != "")
					{
						var databaseFactory = Bootstrapper.Container.Resolve<IDatabaseFactory>();
						using (var connection = databaseFactory.GetConnection())
						{
							var document = connection.ExecuteEntity("SELECT * FROM [Document] WHERE [Id] = @p1", Guid.Parse(model["DocumentId"].ToString()));
							if (document == null)
							{
								Bootstrapper.Resolve<IPageService>().ShowMessage("Document cannot be found.", () => { return; });
								return;
							}
							var navigationService = Bootstrapper.Container.Resolve<INavigationService>();
							navigationService.NavigateToDocument("Document", document);
						}
					}
					else if (model["Url"] != null)
					{
						var navigationService = Bootstrapper.Container.Resolve<INavigationService>();
						navigationService.NavigateToUrl((string)model["Url"]);
					}
					// In an editable survey, opening the link counts as answering: Modified is
					// stamped on both model and answer, and a value change is raised.
					if (model.Survey.IsReadOnly() == false)
					{
						model.Modified = model.answer.Modified = DateTimeOffset.Now;
						model.RaiseValueChanged();
					}
				}
				catch (Exception ex)
				{
					Bootstrapper.Container.Resolve<ILoggingService>().Error("Survey", ex, "Error navigating to URL " + model["Url"] + ". " + ex.Message);
					Bootstrapper.Resolve<INotificationService>().ShowToast("Error opening link. " + ex.Message);
				}
			};
			// For a document-based link, a non-null value replaces the document id; otherwise it
			// replaces the URL. Null leaves everything unchanged.
			model["SetValue"] = (Action<string>)((value) =>
			{
				if (value != null)
				{
					if (model["DocumentId"] != null && (String)model["DocumentId"] != Guid.Empty.ToString() && (String)model["DocumentId"] != "")
					{
						model["DocumentId"] = value;
						model.ValueText = "Document " + value;
					}
					else
					{
						model["Url"] = value;
						model.ValueText = value;
					}
					model.Value = value;
				}
			});
			model["GetValue"] = (Func<object>)(() =>
			{
				return model.Value as string;
			});
		}

		/// <summary>
		/// Times are stored in the round-trip "O" format. SetValue parses with ParseExact, which
		/// throws on any other format. GetValue writes either a DateTimeOffset or a DateTime back
		/// as "O".
		/// </summary>
		private static void QuestionTime(SurveyAnswerModel model, ClrObject config)
		{
			model["EmptyMessage"] = config.GetValueOrDefault("EmptyMessage", "time");
			model["SetValue"] = (Action<string>)((value) =>
			{
				if (String.IsNullOrWhiteSpace(value))
				{
					model.Value = null;
					model.ValueText = null;
					return;
				}
				model.ValueText = value;
				model.Value = DateTimeOffset.ParseExact(value, "O", null);
			});
			model["GetValue"] = (Func<object>)(() =>
			{
				if (model.Value == null)
					return null;
				else if (model.Value is DateTimeOffset)
					return ((DateTimeOffset)model.Value).ToString("O");
				else // DateTime
					return ((DateTime)model.Value).ToString("O");
			});
		}

		private static void QuestionDate(SurveyAnswerModel model, ClrObject config)
		{
			model["EmptyMessage"] = config.GetValueOrDefault("EmptyMessage", "date");
			model["Format"] = config.GetValueOrDefault("Format", "dd MMM yyyy");
			model["ControlFormat"] = "";
			// ControlFormat lists, in order of first appearance, which of day, month and year
			// occur in Format, as lowercase letters. For example, "dd MMM yyyy" gives "dmy" and
			// "MM/yyyy" gives "my".
			var chars = ((String)model["Format"]).ToCharArray();
			for (var i = 0; i < chars.Length; i++)
			{
				if (chars[i] == 'd' && !((String)model["ControlFormat"]).Contains("d"))
					model["ControlFormat"] = ((String)model["ControlFormat"] + "d");
				if (chars[i] == 'M' && !((String)model["ControlFormat"]).Contains("m"))
					model["ControlFormat"] = ((String)model["ControlFormat"] + "m");
				if (chars[i] == 'y' && !((String)model["ControlFormat"]).Contains("y"))
					model["ControlFormat"] = ((String)model["ControlFormat"] + "y");
			}
			// Tries the display Format first and the round-trip "o" format second. Anything else,
			// or blank input, clears both value and text. The null provider means parsing uses the
			// current culture.
			model["SetValue"] = (Action<string>)((value) =>
			{
				if (String.IsNullOrWhiteSpace(value))
				{
					model.ValueText = model.Value = null;
					return;
				}
				DateTimeOffset date;
				if (DateTimeOffset.TryParseExact(value, (String)model["Format"], null, System.Globalization.DateTimeStyles.None, out date))
				{
					model.ValueText = value;
					model.Value = date;
				}
				else if (DateTimeOffset.TryParseExact(value, "o", null, System.Globalization.DateTimeStyles.None, out date))
				{
					model.ValueText = value;
					model.Value = date;
				}
				else
					model.ValueText = model.Value = null;
			});
			// Returns the date in the display Format rather than round-trip form. It returns null
			// for other value types or when formatting throws.
			model["GetValue"] = (Func<object>)(() =>
			{
				if (model.Value == null)
					return null;
				try
				{
					if (model.Value is DateTimeOffset)
					{
						var dateTimeOffset = (DateTimeOffset)model.Value;
						return dateTimeOffset.ToString((String)model["Format"]);
					}
					else if (model.Value is DateTime)
						return ((DateTime)model.Value).ToString((String)model["Format"]);
					return null;
				}
				catch
				{
					return null;
				}
			});
		}

		/// <summary>
		/// Options are 'Name|Value|Color' entries. Entries with fewer than two parts are skipped,
		/// and a colour of "Default" is left unset. The group name includes the repeat index, so
		/// radios in different repeated items form separate groups.
		/// </summary>
		private static void QuestionRadioButton(SurveyAnswerModel model, ClrObject config)
		{
			model.Options = new ObservableCollection<ClrObject>();

			var options = config.GetValueOrDefault("Options", "").Split(';');
			for (var i = 0; i < options.Length; i++)
			{
				var option = options[i].Split('|');
				if (option.Length >= 2)
				{
					var optionEntity = new ClrObject(true);
					if (model.answer.RepeatableItemIndex.HasValue)
						optionEntity["Group"] = model.Name + model.answer.RepeatableItemIndex.Value;
					else
						optionEntity["Group"] = model.Name;
					optionEntity["Name"] = option[0];
					optionEntity["Value"] = option[1];
					if (option.Length > 2 && option[2] != "Default")
						optionEntity["Color"] = option[2];

					optionEntity["IsChecked"] = false;
					optionEntity["IsEnabled"] = model["IsEnabled"];
					optionEntity["IsVisible"] = true;
					// Checking an option pushes its Value into the model. Unchecking does nothing,
					// so clearing goes through ClearValue.
					optionEntity.AddPropertyChangedClrHandler("IsChecked", (string propertyName) =>
					{
						if (((bool?)optionEntity["IsChecked"]).GetValueOrDefault(false) && (model.Value as string) != (optionEntity["Value"] as string))
						{
							model.Value = optionEntity["Value"];
						}
					});
					optionEntity.DisableEvents = false;
					model.Options.Add(optionEntity);
				}
			}

			model["ClearValue"] = (Action)(() =>
			{
				model.Value = null;
				model.ValueText = null;
				foreach (var optionEntity in model.Options)
				{
					optionEntity["IsChecked"] = false;
				}
			});

			// Blank input is ignored and leaves the current choice. The matching option is checked
			// and its name becomes ValueText. On phones the other options are unchecked
			// explicitly; elsewhere they are left as they are.
			model["SetValue"] = (Action<string>)((value) =>
			{
				if (String.IsNullOrWhiteSpace(value))
					return;

				for (var i = 0; i < model.Options.Count; i++)
				{
					if ((string)model.Options[i]["Value"] == value)
					{
						model.Options[i]["IsChecked"] = true;
						model.ValueText = model.Options[i]["Name"];
					}
					else if (SurveyAnswerModel.DeviceType.HasFlag(SyncDeviceType.Phone))
					{
						model.Options[i]["IsChecked"] = false;
					}
				}

				model.Value = value;
			});

			model["GetValue"] = (Func<object>)(() =>
			{
				return model.Value as String;
			});
		}

		/// <summary>
		/// Step sizes follow the range. SmallChange is 1 when the range exceeds 2 and 0.1
		/// otherwise. LargeChange is 1 for ranges below 110, otherwise a tenth of the range rounded
		/// down. Example: 0–500 gives 1 and 50, while 0–1 gives 0.1 and 1.
		/// </summary>
		private static void QuestionSlider(SurveyAnswerModel model, ClrObject config)
		{
			model["Maximum"] = double.Parse(config.GetValueOrDefault("Maximum", "100"));
			model["Minimum"] = double.Parse(config.GetValueOrDefault("Minimum", "0"));
			var range = ((double)model["Maximum"]) - ((double)model["Minimum"]);
			if (range > 2)
				model["SmallChange"] = 1;
			else
				model["SmallChange"] = 0.1;
			if (range < 110)
				model["LargeChange"] = 1;
			else
				model["LargeChange"] = Math.Floor(range / 10);
			// When the control finishes loading, the raw string saved by SetValue is written back
			// to Value once and then cleared. This assigns the string, not the decimal that
			// SetValue parsed.
			model["Loaded"] = (Action)delegate ()
			{
				if (model["OriginalValue"] != null)
				{
					model.Value = model["OriginalValue"];
					model["OriginalValue"] = null;
				}
			};
			// Moves arrive through reflection on the args' NewValue and are rounded to whole
			// numbers, so 42.6 becomes 43.
			model["SliderValueChanged"] = (Action<object, object>)((m, args) =>
			{
				var newValueProperty = args.GetType().GetProperty("NewValue", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
				if (newValueProperty != null)
					model.Value = Math.Round((double)newValueProperty.GetValue(args, null));
			});
			model["SetValue"] = (Action<string>)((value) =>
			{
				model["OriginalValue"] = value;
				if (String.IsNullOrWhiteSpace(value))
				{
					model.Value = model.ValueText = null;
					return;
				}
				model.ValueText = value;
				// decimal.Parse throws on non-numeric input. Blank input was already handled
				// above.
				model.Value = decimal.Parse(value);
			});
			model["GetValue"] = (Func<object>)(() =>
			{
				if (model.Value == null)
					return null;
				return model.Value.ToString();
			});
		}

		/// <summary>
		/// Minimum, Maximum and ShowTextBox are only stored for the view. Non-blank input that
		/// fails to parse is ignored and keeps the previous value. ValueText uses "##,##0.##", so
		/// 1234.567 shows as 1,234.57 under a culture that groups with ','.
		/// </summary>
		private static void QuestionNumeric(SurveyAnswerModel model, ClrObject config)
		{
			model["Maximum"] = double.Parse(config.GetValueOrDefault("Maximum", "100"));
			model["Minimum"] = double.Parse(config.GetValueOrDefault("Minimum", "0"));
			model["ShowTextBox"] = config.GetValueOrDefault("ShowTextBox", "False").Equals("true", StringComparison.OrdinalIgnoreCase);
			model["SetValue"] = (Action<string>)((value) =>
			{
				if (String.IsNullOrWhiteSpace(value))
				{
					model.Value = null;
					model.ValueText = null;
					return;
				}
				decimal number;
				if (decimal.TryParse(value, out number))
				{
					model.Value = number;
					model.ValueText = number.ToString("##,##0.##");
				}
			});
			model["GetValue"] = (Func<object>)(() =>
			{
				if (model.Value == null)
					return null;
				return model.Value.ToString();
			});
		}

		/// <summary>
		/// Three-state boxes map blank input to null (indeterminate), while two-state boxes map it
		/// to false. Other input is parsed as in the static display method and shown as "Set" or
		/// "Not Set".
		/// </summary>
		private static void QuestionCheckBox(SurveyAnswerModel model)
		{
			model["SetValue"] = (Action<string>)((value) =>
			{
				if (String.IsNullOrWhiteSpace(value) && (bool)model["IsThreeState"])
				{
					model.Value = null;
					model.ValueText = null;
					return;
				}

				bool b;
				if (String.IsNullOrWhiteSpace(value))
					b = false;
				else if (value.ToLowerInvariant() == "false")
					b = false;
				else if (value.Equals("true", StringComparison.OrdinalIgnoreCase))
					b = true;
				else
					b = Boolean.Parse(value);

				model.ValueText = b ? "Set" : "Not Set";
				model.Value = b;
			});
			model["GetValue"] = (Func<object>)(() =>
			{
				if (model.Value == null)
					return null;
				if (!(bool)model["IsThreeState"] && model.Value == null)
					return null;
				return model.Value.ToString();
			});
		}

		/// <summary>
		/// Height defaults to 400, and int.Parse throws if the setting is not an integer.
		/// Whitespace-only text is stored and returned as null.
		/// </summary>
		private static void QuestionTextArea(SurveyAnswerModel model, ClrObject config)
		{
			model["Height"] = int.Parse(config.GetValueOrDefault("Height", "400"));
			model["SetValue"] = (Action<string>)((value) =>
			{
				model.Value = String.IsNullOrWhiteSpace(value) ? null : value;
			});
			model["GetValue"] = (Func<object>)(() =>
			{
				if (model.Value == null)
					return null;
				var value = model.Value.ToString();
				if (String.IsNullOrWhiteSpace(value))
					return null;
				return value;
			});
		}

		/// <summary>
		/// Whitespace-only text is stored and returned as null, so blank and missing answers look
		/// the same to the survey.
		/// </summary>
		private static void QuestionTextBox(SurveyAnswerModel model)
		{
			model["SetValue"] = (Action<string>)((value) =>
			{
				model.Value = String.IsNullOrWhiteSpace(value) ? null : value;
			});
			model["GetValue"] = (Func<object>)(() =>
			{
				if (model.Value == null)
					return null;
				var value = model.Value.ToString();
				if (String.IsNullOrWhiteSpace(value))
					return null;
				return value;
			});
		}
	}
}
