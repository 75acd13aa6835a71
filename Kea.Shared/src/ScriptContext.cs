/*
 * Holds the state of one scripting conversation: target language and format, the code and
 * parameters last read from the host, the chat messages and an undo/redo sequence of payloads. The
 * constructor seeds that sequence when initial code is given. CreateCurrentScriptPayload builds a
 * fresh payload from the last read state and copies each input and output into new objects, so the
 * payload's lists are separate from the context's. ToLanguage maps host flags to the language
 * values that SystemPromptGenerator describes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kea.Shared
{
    public class ScriptContext
    {
        /// <summary>
        /// A millisecond timestamp set in the constructor, so two contexts created in the same
        /// millisecond get the same id.
        /// </summary>
        public string Id;

        public string LastReadCode { get; set; }
        public List<ScriptInput> LastReadInputs { get; set; }
        public List<ScriptOutput> LastReadOutputs { get; set; }
        public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();
        public ContentFormat Cf { get; set; }
        public string Language { get; set; }
        public bool AppIsRhino8 { get; set; }
        public ScriptActionSequence ActionSequence { get; set; } = new ScriptActionSequence();

        /// <summary>
        /// From the constructor we accept the inital payload
        /// as a courtesy to clients to hold just one state.
        /// </summary>
        /// <param name="cf">The format either definition or other</param>
        /// <param name="language">Preferred value from expected list "csharp7|csharp8|ironpython|python3"</param>
        /// <param name="appIsRhino8">true if host app is Rhino 8</param>
        /// <param name="initialCode">The the existing code in the target</param>
        /// <param name="initialDocumentation">Developer instructions for the target</param>
        /// <param name="inputs">Input parameter focussed instructions</param>
        public ScriptContext(
          ContentFormat cf = ContentFormat.Unknown,
          string language = null,
          bool appIsRhino8 = true,
          string initialCode = null,
          string initialDocumentation = null,
          List<ScriptInput> inputs = null,
          List<ScriptOutput> outputs = null
          )
        {
            Cf = cf;
            Language = language;
            AppIsRhino8 = appIsRhino8;
            // NB: all times UTC as provided
            Id = DateTime.UtcNow.ToString("yyMMdd-HHmmss-fff");

            // Replaces the instance from the property initializer, so the sequence starts empty
            // with Index -1.
            ActionSequence = new ScriptActionSequence();

            // Without initial code the sequence stays empty, Current is null, and the given
            // documentation, inputs and outputs are not stored.
            if (!string.IsNullOrEmpty(initialCode))
            {
                ActionSequence.Push(
                  new ActionablePayload
                  {
                      Language = Language,
                      Code = initialCode,
                      Documentation = initialDocumentation,
                      Inputs = inputs,
                      Outputs = outputs
                  }
                );
            }
        }

        public ActionablePayload CreateCurrentScriptPayload()
        {
            // Language values starting with "blank", such as blank7, become null in the payload
            // while other values pass through; Documentation is always null here.
            var curr = new ActionablePayload
            {
                Language = Language != null && Language.StartsWith("blank") ? null : Language,
                Code = LastReadCode,
                Documentation = null
            };

            // Null last-read lists become empty lists, so the payload never carries null Inputs or
            // Outputs.
            curr.Inputs = LastReadInputs?.Select(
                                       i => new ScriptInput
                                       {
                                           Name = i.Name,
                                           TypeHint = i.TypeHint,
                                           ParamAccessStr = i.ParamAccessStr,
                                           Hint = i.Hint
                                       }
                                     ).ToList() ?? new List<ScriptInput>();

            curr.Outputs = LastReadOutputs?.Select(
                                         o => new ScriptOutput
                                         {
                                             Name = o.Name,
                                             TypeHint = o.TypeHint,
                                             Hint = o.Hint
                                         }
                                       ).ToList() ?? new List<ScriptOutput>();

            return curr;
        }

        /// <summary>
        /// Goes through ScriptActionSequence.Push, so any redo states after the current position
        /// are dropped.
        /// </summary>
        public void Push(ActionablePayload resp) => ActionSequence.Push(resp);

        /// <summary>
        /// E.g. Python on Rhino 7 gives "ironpython"; C# on Rhino 8 gives "csharp8".
        /// </summary>
        public static string ToLanguage(bool isPython, bool isRhino8)
        {
            if (isPython)
            {
                return isRhino8 ? "python3" : "ironpython";
            }
            else
            {
                return isRhino8 ? "csharp8" : "csharp7";
            }
        }
    }
}
