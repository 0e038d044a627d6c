using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Opportunity
{
    public enum OpportunityPropertyType { Stage = 0, Status = Stage, Type = 1 }

    public enum OpportunityClassification { Opportunity, Lead }

    public enum OpportunityMessageType { Created, Updated, Deleted }

    [Serializable]
    public class Opportunity : ItemBase
    {
        public DateTime CreatedOn { get; set; }
        public DateTime ExpiryDate { get; set; }
        public Guid StageId { get; set; }
        public Guid TypeId { get; set; }
        public Guid CurrencyId { get; set; }
        public float SaleAmount { get; set; }
        public OpportunityClassification Classification { get; set; }
        public bool IsRemoved { get; set; }
        public IList<Guid> AssignedTo { get; set; } = new List<Guid>();
        /// <summary>The entities the opportunity is linked to, filled by the server from its relations.</summary>
        public IList<EntityBase> LinkedTo { get; set; } = new List<EntityBase>();
    }

    /// <summary>A stage or a type of opportunity.</summary>
    public class OpportunityProperty
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public OpportunityPropertyType PropertyType { get; set; }
        public bool IsCompletedWon { get; set; }
        public bool IsCompletedLost { get; set; }
    }

    public class Currency
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public interface IOpportunityDB : IBaseDB<Opportunity>
    {
        /// <summary>Not removed opportunities in the given stages, created at or after fromTimestamp and assigned to the user.</summary>
        IList<Opportunity> ReadAssignedToMe(IList<Guid> typeIds, IList<Guid> stageIds, Guid userId, DateTime fromTimestamp);
        /// <summary>The same, owned by the user.</summary>
        IList<Opportunity> ReadCreatedByMe(IList<Guid> typeIds, IList<Guid> stageIds, Guid userId, DateTime fromTimestamp);
        /// <summary>The same, neither owned by nor assigned to the user.</summary>
        IList<Opportunity> ReadSharedToMe(IList<Guid> typeIds, IList<Guid> stageIds, Guid userId, DateTime fromTimestamp);
        IList<Guid> GetAssignees(Guid id);
        void UpdateAssigneees(Guid id, IList<Guid> userIds);
    }

    public interface IOpportunityPropertyDB
    {
        IDictionary<Guid, OpportunityProperty> LoadAll();
    }

    public interface ICurrencyDB
    {
        IDictionary<Guid, Currency> LoadAll();
    }
}
