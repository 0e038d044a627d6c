/*
 * Exposes an entity's id and display name to client code that lists or shows entities.
 */
using System;

namespace PELDEBEX.Client.Framework.Business
{
    public interface IEntityItem
    {
        Guid Id { get; }
        string Name { get; }
    }
}
