// Plain stand-in of the host CAD program's API, only the members the parts call:
// transactions, sub-transactions and transaction groups (RollBack puts the document's elements
// back as they were at Start), and failures posted to a document.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed,
        Pending,
        Error,
        Proceed
    }

    /// <summary>What the three kinds of transaction share: a status and the snapshot taken at Start.</summary>
    public abstract class TransactionBase : IDisposable
    {
        private Dictionary<int, Element> snapshot;
        private bool modifiedBefore;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private string name;

        internal TransactionBase(Document document, string name)
        {
            Document = document ?? throw new Exceptions.ArgumentNullException(nameof(document));
            this.name = name;
        }

        internal Document Document { get; }

        internal string GetName() => name;
        public bool HasStarted() => status != TransactionStatus.Uninitialized;

        internal TransactionStatus Begin(string name)
        {
            if (status != TransactionStatus.Uninitialized)
            {
                throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            }
            if (name != null)
            {
                this.name = name;
            }
            snapshot = Document.TakeSnapshot();
            modifiedBefore = Document.IsModified;
            status = TransactionStatus.Started;
            return status;
        }

        internal void RequireStarted()
        {
            if (status != TransactionStatus.Started)
            {
                throw new Exceptions.InvalidOperationException("The transaction has not been started or has already ended.");
            }
        }

        internal TransactionStatus End(bool keep)
        {
            if (!keep)
            {
                Document.Restore(snapshot);
                Document.IsModified = modifiedBefore;
            }
            snapshot = null;
            status = keep ? TransactionStatus.Committed : TransactionStatus.RolledBack;
            return status;
        }

        internal abstract void Abandon();

        public void Dispose()
        {
            if (status == TransactionStatus.Started)
            {
                Abandon();
            }
        }
    }

    public class Transaction : TransactionBase
    {
        private int failuresBefore;

        public Transaction(Document document) : base(document, null)
        {
        }

        public Transaction(Document document, string name) : base(document, name)
        {
        }

        public TransactionStatus Start() => Start(null);

        public TransactionStatus Start(string transactionName)
        {
            if (Document.OpenTransaction != null)
            {
                throw new Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            }
            if (string.IsNullOrEmpty(transactionName ?? GetName()))
            {
                throw new Exceptions.InvalidOperationException("The transaction has no name.");
            }
            TransactionStatus started = Begin(transactionName ?? GetName());
            Document.OpenTransaction = this;
            failuresBefore = Document.PostedFailures.Count;
            return started;
        }

        /// <summary>Commits; failures posted in the transaction are reported on the console.</summary>
        public TransactionStatus Commit()
        {
            RequireOpen();
            // Failures posted in this transaction are only written to the console in this stub;
            // Revit instead runs them through its failure processing at commit, where they can be
            // shown to the user or resolved, and unresolved errors can end the transaction without
            // its changes.
            foreach (FailureMessage failure in Document.PostedFailures.Skip(failuresBefore))
            {
                Console.WriteLine("[Failure " + failure.GetSeverity() + "] " + failure.GetDescriptionText());
            }
            Document.OpenTransaction = null;
            return End(true);
        }

        public TransactionStatus RollBack()
        {
            RequireOpen();
            Document.PostedFailures.RemoveRange(failuresBefore, Document.PostedFailures.Count - failuresBefore);
            Document.OpenTransaction = null;
            return End(false);
        }

        private void RequireOpen()
        {
            RequireStarted();
            if (Document.OpenSubTransactions.Count > 0)
            {
                throw new Exceptions.InvalidOperationException("A sub-transaction is still open.");
            }
        }

        internal override void Abandon()
        {
            while (Document.OpenSubTransactions.Count > 0)
            {
                Document.OpenSubTransactions.Peek().RollBack();
            }
            RollBack();
        }
    }

    public class SubTransaction : TransactionBase
    {
        public SubTransaction(Document document) : base(document, "sub-transaction")
        {
        }

        public TransactionStatus Start()
        {
            if (Document.OpenTransaction == null)
            {
                throw new Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            }
            TransactionStatus started = Begin(null);
            Document.OpenSubTransactions.Push(this);
            return started;
        }

        public TransactionStatus Commit() => Finish(true);
        public TransactionStatus RollBack() => Finish(false);
        internal override void Abandon() => RollBack();

        private TransactionStatus Finish(bool keep)
        {
            RequireStarted();
            if (Document.OpenSubTransactions.Peek() != this)
            {
                throw new Exceptions.InvalidOperationException("An inner sub-transaction is still open.");
            }
            Document.OpenSubTransactions.Pop();
            return End(keep);
        }
    }

    public class TransactionGroup : TransactionBase
    {
        public TransactionGroup(Document document) : base(document, "transaction group")
        {
        }

        public TransactionGroup(Document document, string name) : base(document, name)
        {
        }

        public TransactionStatus Start() => Start(null);

        public TransactionStatus Start(string transactionName)
        {
            if (Document.OpenTransaction != null)
            {
                throw new Exceptions.InvalidOperationException("A transaction group cannot start inside an open transaction.");
            }
            TransactionStatus started = Begin(transactionName);
            Document.OpenGroups.Push(this);
            return started;
        }

        public TransactionStatus Commit() => Finish(true);
        /// <summary>
        /// Assimilate does the same as Commit in this stub; in Revit, Assimilate merges the group's
        /// committed transactions into a single undo entry, while Commit keeps them as separate
        /// entries.
        /// </summary>
        public TransactionStatus Assimilate() => Finish(true);
        public TransactionStatus RollBack() => Finish(false);
        internal override void Abandon() => RollBack();

        private TransactionStatus Finish(bool keep)
        {
            RequireStarted();
            if (Document.OpenTransaction != null)
            {
                throw new Exceptions.InvalidOperationException("A transaction is still open in the group.");
            }
            if (Document.OpenGroups.Peek() != this)
            {
                throw new Exceptions.InvalidOperationException("An inner transaction group is still open.");
            }
            Document.OpenGroups.Pop();
            return End(keep);
        }
    }

    public enum FailureSeverity
    {
        None,
        Warning,
        Error,
        DocumentCorruption
    }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is FailureDefinitionId other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    /// <summary>Failure definitions registered by add-ins, by id.</summary>
    public class FailureDefinition
    {
        private static readonly Dictionary<Guid, FailureDefinition> registry = new Dictionary<Guid, FailureDefinition>();

        private FailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
        {
            Id = id;
            Severity = severity;
            MessageString = messageString;
        }

        internal FailureDefinitionId Id { get; }
        internal FailureSeverity Severity { get; }
        internal string MessageString { get; }

        /// <summary>
        /// This stub accepts a registration at any time, and a repeated id silently replaces the
        /// earlier definition; Revit lets add-ins register failure definitions only while the
        /// application is starting up.
        /// </summary>
        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
        {
            lock (registry)
            {
                FailureDefinition definition = new FailureDefinition(id, severity, messageString);
                registry[id.Guid] = definition;
                return definition;
            }
        }

        internal static FailureDefinition Find(FailureDefinitionId id)
        {
            lock (registry)
            {
                FailureDefinition definition;
                return registry.TryGetValue(id.Guid, out definition) ? definition : null;
            }
        }
    }

    public class FailureMessage
    {
        private string text;

        public FailureMessage(FailureDefinitionId id)
        {
            FailureDefinitionId = id;
        }

        internal FailureDefinitionId FailureDefinitionId { get; }

        public FailureSeverity GetSeverity() => FailureDefinition.Find(FailureDefinitionId)?.Severity ?? FailureSeverity.Warning;

        /// <summary>The definition's message, its "%1!s!" filled with the failure text when one is set.</summary>
        public string GetDescriptionText()
        {
            string message = FailureDefinition.Find(FailureDefinitionId)?.MessageString ?? string.Empty;
            if (text == null)
            {
                return message;
            }
            return message.Contains("%1!s!") ? message.Replace("%1!s!", text) : text;
        }

        internal FailureMessage Copy() => (FailureMessage)MemberwiseClone();

        public FailureMessage SetFailureText(string failureText)
        {
            text = failureText;
            return this;
        }
    }

    public class FailureMessageKey
    {
        internal FailureMessageKey(int sequence)
        {
            Sequence = sequence;
        }

        internal int Sequence { get; }
    }
}
