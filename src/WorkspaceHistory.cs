/*
 * Keeps bounded undo and redo stacks of page snapshots, taken with ScanProject.Capture and rebuilt
 * into pages with ScanProject.Restore. Checkpoint pushes a snapshot of the given pages and empties
 * redo. Undo and Redo push the current state onto the opposite stack, then pop and restore the top
 * of their own stack; they return null when that stack is empty. Export, Import and Copy rebuild
 * each snapshot array through Clone.
 */
using System.Collections.Generic;
using System.Linq;

namespace WelsaTec.Scan
{
    public sealed class WorkspaceHistory
    {
        private readonly List<ScanProject.PageData[]> undo = new List<ScanProject.PageData[]>();
        private readonly List<ScanProject.PageData[]> redo = new List<ScanProject.PageData[]>();

        public int UndoCount { get { return undo.Count; } }
        public int RedoCount { get { return redo.Count; } }

        public void Checkpoint(IEnumerable<PageDocument> pages)
        {
            undo.Add(ScanProject.Capture(pages));
            Trim(undo);
            // A new checkpoint starts a new branch, so earlier undone states can no longer be
            // redone.
            redo.Clear();
        }

        public List<PageDocument> Undo(IEnumerable<PageDocument> current)
        {
            if (undo.Count == 0) return null;
            // The current state is pushed before popping so that a later Redo can return to it.
            redo.Add(ScanProject.Capture(current));
            Trim(redo);
            var previous = undo[undo.Count - 1]; undo.RemoveAt(undo.Count - 1);
            return ScanProject.Restore(previous);
        }

        public List<PageDocument> Redo(IEnumerable<PageDocument> current)
        {
            if (redo.Count == 0) return null;
            undo.Add(ScanProject.Capture(current));
            Trim(undo);
            var next = redo[redo.Count - 1]; redo.RemoveAt(redo.Count - 1);
            return ScanProject.Restore(next);
        }

        /// <summary>
        /// Unlike Undo, this drops the current state instead of pushing it to redo, and it also
        /// empties redo.
        /// </summary>
        public List<PageDocument> RollbackDiscard()
        {
            if (undo.Count == 0) return null;
            var previous = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            redo.Clear();
            return ScanProject.Restore(previous);
        }

        internal IList<ScanProject.PageData[]> ExportUndo()
        {
            return undo.Select(Clone).ToList();
        }

        internal IList<ScanProject.PageData[]> ExportRedo()
        {
            return redo.Select(Clone).ToList();
        }

        internal void Import(IEnumerable<ScanProject.PageData[]> undoStates, IEnumerable<ScanProject.PageData[]> redoStates)
        {
            undo.Clear();
            redo.Clear();
            if (undoStates != null) undo.AddRange(undoStates.Select(Clone));
            if (redoStates != null) redo.AddRange(redoStates.Select(Clone));
            // Trimming after import keeps only the newest 60 entries when the input stacks are
            // longer.
            Trim(undo);
            Trim(redo);
        }

        internal WorkspaceHistory Copy()
        {
            var copy = new WorkspaceHistory();
            copy.Import(undo, redo);
            return copy;
        }

        private static ScanProject.PageData[] Clone(ScanProject.PageData[] value)
        {
            return value.Select(ScanProject.Clone).ToArray();
        }

        /// <summary>
        /// Removes from index 0, the oldest snapshot, so each stack holds at most 60; for example,
        /// a 61st checkpoint drops the first one.
        /// </summary>
        private static void Trim(List<ScanProject.PageData[]> values)
        {
            while (values.Count > 60) values.RemoveAt(0);
        }
    }
}
