using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public class ComponentPool<T> where T : Component
    {
        private readonly Func<T> factory;
        private readonly Stack<T> free = new Stack<T>();

        public ComponentPool(Func<T> factory) => this.factory = factory;

        public T Get()
        {
            T item = null;
            // Pooled items destroyed while waiting compare equal to null under Unity and are
            // thrown away until a live one turns up or the stack is empty.
            while (item == null && free.Count > 0)
                item = free.Pop();

            if (item == null)
            {
                item = factory();
                if (AttackFx.Active)
                    AttackFx.Tag(item.gameObject);
                T captured = item;
                // Only new items get a lease, so each object carries a single return hook back to
                // this pool.
                item.gameObject.AddComponent<PoolLease>().Return = () => Release(captured);
            }

            // A pooled prefab can still hold damage it owned through its old identity.
            // Clear persisted attack ids at the borrow boundary, then record the
            // current payload.
            var payload = item.GetComponent<EquipmentPayload>();
            if (payload != null) payload.Attack = default;
            EquipmentPayload.Capture(item);

            item.gameObject.SetActive(true);
            return item;
        }

        public void Release(T item)
        {
            // An item that is destroyed or already inactive is not pushed again, so a double
            // release cannot put it on the stack twice.
            if (item == null || !item.gameObject.activeSelf) return;
            item.gameObject.SetActive(false);
            free.Push(item);
        }
    }
}
