// Stand-in for the game's asset spawner and the Il2Cpp types it takes. A spawn completes at once
// on the calling thread: a new active object named by the crate's barcode, holding a Poolee and
// an NPC brain with full health.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppSystem
{
    public sealed class Nullable<T>
    {
        public T value;
        public bool hasValue;

        public Nullable(T value)
        {
            this.value = value;
            hasValue = true;
        }
    }
}

namespace Il2CppSLZ.Marrow
{
    // The NPC's brain; the host's player defeats an NPC by taking its health to 0.
    public sealed class AIBrain : Behaviour
    {
        public float curr_Health = 100f;
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public sealed class SpawnableCrateReference
    {
        public SpawnableCrateReference(string barcode)
        {
            Barcode = barcode;
        }

        public string Barcode { get; }
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    using Il2CppSLZ.Marrow.Warehouse;

    public sealed class Spawnable
    {
        public SpawnableCrateReference crateRef;
        public object policyData;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    using Il2CppSLZ.Marrow.Data;

    public sealed class Poolee : Component
    {
        // Back to the pool: the object stays, inactive.
        public void Despawn()
        {
            gameObject.SetActive(false);
        }
    }

    public static class AssetSpawner
    {
        private static readonly HashSet<Spawnable> Registered = new();

        public static void Register(Spawnable spawnable)
        {
            Registered.Add(spawnable);
        }

        // An unregistered spawnable spawns nothing.
        public static SpawnTask SpawnAsync(
            Spawnable spawnable,
            Vector3 position,
            Quaternion rotation,
            Il2CppSystem.Nullable<Vector3> scale,
            Transform parent,
            bool ignorePolicy,
            Il2CppSystem.Nullable<int> groupId,
            Action<GameObject> spawnCallback,
            Action<GameObject> despawnCallback,
            Action<GameObject> poolCallback)
        {
            if (!Registered.Contains(spawnable))
            {
                return new SpawnTask(null);
            }
            var spawned = new GameObject(spawnable.crateRef.Barcode);
            spawned.transform.position = position;
            spawned.transform.localRotation = rotation;
            Poolee poolee = spawned.AddComponent<Poolee>();
            spawned.AddComponent<AIBrain>();
            return new SpawnTask(poolee);
        }
    }

    // Already complete when it is returned, so the continuation runs at once.
    public sealed class SpawnTask
    {
        private readonly Poolee _result;

        internal SpawnTask(Poolee result)
        {
            _result = result;
        }

        public SpawnTask GetAwaiter()
        {
            return this;
        }

        public void OnCompleted(Action continuation)
        {
            continuation();
        }

        public Poolee GetResult()
        {
            return _result;
        }
    }
}
