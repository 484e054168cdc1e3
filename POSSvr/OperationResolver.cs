/*
 * JSON contract resolver that gives Operation, OperationTotals and any type derived from them a
 * plain object contract with no converter, so their declared members are serialized; all other
 * types keep the default contract.
 */
using Newtonsoft.Json.Serialization;
using System;

namespace POSSvr
{
    class OperationResolver : DefaultContractResolver
    {
        protected override JsonContract CreateContract(Type objectType)
        {
            // IsAssignableFrom also matches subclasses.
            if (typeof(POSSvr.Operation).IsAssignableFrom(objectType) || typeof(POSSvr.OperationTotals).IsAssignableFrom(objectType))
            {
                var contract = base.CreateObjectContract(objectType);
                contract.Converter = null;
                return contract;
            }

            return base.CreateContract(objectType);
        }
    }
}
