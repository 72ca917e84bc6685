// Stand-in for Revit 2020's API (RevitAPI.dll): transactions over the in-memory model. The model
// as it was at Start comes back on RollBack, or on Dispose before Commit.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Error }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureMessageAccessor
    {
        private readonly FailureSeverity severity;
        internal FailureMessageAccessor(FailureSeverity severity) { this.severity = severity; }
        public FailureSeverity GetSeverity() { return severity; }
    }

    /// <summary>The failures posted in a transaction; the stand-in posts none.</summary>
    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> messages = new List<FailureMessageAccessor>();
        public IList<FailureMessageAccessor> GetFailureMessages() { return messages; }
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor preprocessor;
        // No failures are posted here, so none are left to clear after a rollback.
        public FailureHandlingOptions SetClearAfterRollback(bool clear) { return this; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor failuresPreprocessor) { preprocessor = failuresPreprocessor; return this; }
    }

    /// <summary>The snapshot that Transaction, TransactionGroup and StairsEditScope each keep.</summary>
    internal sealed class Undo
    {
        private readonly Document doc;
        private Model saved;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        internal Undo(Document doc) { this.doc = doc; }

        internal TransactionStatus Start()
        {
            saved = Document.Copy(doc.model);
            return status = TransactionStatus.Started;
        }

        internal TransactionStatus Commit(IFailuresPreprocessor failures)
        {
            // This stub calls the preprocessor on every commit with no failures, whereas Revit
            // calls it only when failures were posted.
            if (failures != null && failures.PreprocessFailures(new FailuresAccessor()) == FailureProcessingResult.ProceedWithRollBack)
                return RollBack();
            saved = null;
            return status = TransactionStatus.Committed;
        }

        internal TransactionStatus RollBack()
        {
            doc.Use(saved);
            saved = null;
            return status = TransactionStatus.RolledBack;
        }

        internal void Dispose()
        {
            if (status == TransactionStatus.Started)
                RollBack();
        }
    }

    public class Transaction : IDisposable
    {
        private readonly Undo undo;
        private FailureHandlingOptions options = new FailureHandlingOptions();

        /// <summary>
        /// In this stub the name is ignored and overlapping transactions are not checked, whereas
        /// Revit requires a name and throws on Start while another transaction is open.
        /// </summary>
        public Transaction(Document document, string name) { undo = new Undo(document); }
        public TransactionStatus Start() { return undo.Start(); }
        public TransactionStatus Commit() { return undo.Commit(options.preprocessor); }
        public FailureHandlingOptions GetFailureHandlingOptions() { return options; }
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { this.options = options; }
        public void Dispose() { undo.Dispose(); }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Undo undo;

        public TransactionGroup(Document document, string name) { undo = new Undo(document); }
        public TransactionStatus Start() { return undo.Start(); }
        public TransactionStatus RollBack() { return undo.RollBack(); }
        public void Dispose() { undo.Dispose(); }
    }

    public class StairsEditScope : IDisposable
    {
        private readonly Document doc;
        private readonly Undo undo;

        public StairsEditScope(Document document, string transactionName) { doc = document; undo = new Undo(document); }

        /// <summary>Creates a stair between the two levels and returns its id.</summary>
        public ElementId Start(ElementId baseLevelId, ElementId topLevelId)
        {
            undo.Start();
            return Architecture.Stairs.Create(doc, baseLevelId, topLevelId).Id;
        }

        public TransactionStatus Commit(IFailuresPreprocessor failuresPreprocessor) { return undo.Commit(failuresPreprocessor); }
        public void Dispose() { undo.Dispose(); }
    }
}
