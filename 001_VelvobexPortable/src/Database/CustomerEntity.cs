/*
 * Customer record that reads its Id and key through the base Entity indexer, and flags export or
 * processing by storing 1 in reserved fields.
 */
using System;

namespace Velvobex.Portable.Database
{
    public class CustomerEntity : Entity
    {
        public Guid Id => (Guid)this["Id"];
        public string Key => (string)this["__Key"];

        public void SetKey()
        {
        }

        public virtual void Export()
        {
            this["__Export"] = 1;
        }

        public virtual void Processed()
        {
            this["__Processed"] = 1;
        }
    }
}
