/*
 * Builds a JavaScript snippet that calls window.{ShellName}.{FunctionName} inside that object's
 * zone.run. The call happens only when the object, its zone and the function all exist; otherwise
 * the snippet logs a message. Parameters are turned into single-quoted JavaScript string literals
 * and spliced in as format placeholders starting at {2}. An empty shell or function name yields a
 * script that only logs an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CalnoMex.Shell.Model
{
	public class CommunicationObject
	{
		public string ShellName { get; set; }
		public string FunctionName { get; set; }

		public string GenerateScript(params object[] parameters)
		{
			if (IsInvalid())
			{
				return "console.log('Invalid communication object')";
			}

			if (parameters == null ||
				parameters.Length == 0)
			{
				// Doubled braces in the format string come out as single literal braces in the
				// JavaScript.
				return
					string.Format(@"
                            if(window.{0} && window.{0}.zone && typeof(window.{0}.{1}) !== 'undefined'){{
                                window.{0}.zone.run(() => 
                                {{
                                    window.{0}.{1}();
                                }});
                            }}
                            else{{
                                console.log('Could not found the window.{0} or window.{0}.{1}');
                            }}"
					, ShellName
					, FunctionName);
			}
			else
			{
				// Placeholders {0} and {1} are taken by the names. For example, three parameters
				// build "{2},{3},{4}", and newData then holds [ShellName, FunctionName, p0, p1,
				// p2], so the indices line up.
				var strParameter = "{2}";

				for (var i = 1; i < parameters.Length; i++)
				{
					strParameter += ",{" + (i + 2) + "}";
				}

				var newData = new List<object>() { ShellName, FunctionName };
				newData.AddRange(parameters.Select(p => ToScriptString(p)));

				var finalScript = 
					string.Format(@"
                            if(window.{0} && window.{0}.zone && typeof(window.{0}.{1}) !== 'undefined'){{
                                window.{0}.zone.run(() => 
                                {{
                                    window.{0}.{1}(" + strParameter + @");
                                }});
                            }}
                            else{{
                                console.log('Could not found the window.{0} or window.{0}.{1}');
                            }}"
					, newData.ToArray());

				return  finalScript;

			}


		}

		private static string ToScriptString(object value)
		{
			// Every value arrives in JavaScript as a string, for example 5 becomes '5'.
			// Convert.ToString turns null into an empty string, and JsonConvert escapes the text
			// for a single-quoted literal.
			return JsonConvert.ToString(Convert.ToString(value) ?? string.Empty, '\'');
		}

		/// <summary>
		/// Only null or empty names are rejected; a name made only of whitespace counts as valid.
		/// </summary>
		private bool IsInvalid()
		{
			if (string.IsNullOrEmpty(ShellName) ||
				string.IsNullOrEmpty(FunctionName))
			{
				return true;
			}

			return false;
		}
	}
}
