/*
 * Keeps an undo/redo history of payloads with a cursor Index, which is -1 while the history is
 * empty. Push discards every state after the cursor before appending, so a new state after undos
 * erases the redo branch.
 */
using System.Collections.Generic;
using System.Linq;

namespace Kea.Shared
{
    public class ScriptActionSequence
    {
        public int Index { get; set; } = -1;
        public int LastIndex => Count - 1;
        public int Count => _states.Count;
        public ActionablePayload Current => Index >= 0 ? _states[Index] : null;
        private List<ActionablePayload> _states = new List<ActionablePayload>();

        public void Push(ActionablePayload resp)
        {
            if (Index < (_states.Count - 1))
            {
                _states.RemoveRange(Index + 1, _states.Count - Index - 1);
            }

            _states.Add(resp);
            Index = LastIndex;
        }

        public ActionablePayload Undo()
        {
            // Undo stops at the first state: with states A and B at Index 1 it returns A and sets
            // Index to 0; a second call returns null.
            if (Index <= 0)
            {
                return null;
            }

            return _states[--Index];
        }

        public ActionablePayload Redo()
        {
            if (Index >= (_states.Count - 1))
            {
                return null;
            }

            return _states[++Index];
        }

        public void RemoveAfter(int newLastIndex)
        {
            if (newLastIndex < 0 || newLastIndex > LastIndex)
            {
                return;
            }

            // Keeps states 0 to newLastIndex; the cursor is pulled back to the new end if it was
            // beyond it.
            _states = _states.Take(newLastIndex + 1).ToList();
            Index = System.Math.Min(Index, LastIndex);
        }
    }
}
