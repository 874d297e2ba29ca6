// Stand-in for Jotunn (Managers): PrefabManager, which clones, creates, registers and finds prefabs (its own, then ZNetScene's and ObjectDB's).
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;
        private static GameObject _container;

        private readonly Dictionary<string, CustomPrefab> _prefabs = new Dictionary<string, CustomPrefab>();

        public static PrefabManager Instance => _instance ?? (_instance = new PrefabManager());

        public static event Action OnVanillaPrefabsAvailable;

        // Stand-in only: the host calls this once ZNetScene and ObjectDB hold the vanilla prefabs.
        public static void RaiseVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        // Prefabs wait under this inactive object, so their components do not wake.
        internal static Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("PrefabContainer");
                    _container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab != null)
            {
                return custom.Prefab;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(name);
            }
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (original == null)
            {
                System.Console.WriteLine("[Error  :Jotunn] Could not clone " + name + ": base prefab " + baseName + " not found.");
                return null;
            }
            return CreateClonedPrefab(name, original);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            GameObject clone = UnityEngine.Object.Instantiate(prefab, Container, false);
            clone.name = name;
            return clone;
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(Container, false);
            if (addZNetView)
            {
                go.AddComponent<ZNetView>();
            }
            return go;
        }

        public void AddPrefab(GameObject prefab)
        {
            AddPrefab(new CustomPrefab(prefab, false));
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            GameObject prefab = customPrefab.Prefab;
            if (prefab == null || _prefabs.ContainsKey(prefab.name))
            {
                System.Console.WriteLine("[Warning:Jotunn] Prefab " + (prefab != null ? prefab.name : "null") + " is missing or already added.");
                return;
            }
            _prefabs[prefab.name] = customPrefab;
            // With no ZNetScene yet, the prefab stays only in _prefabs and is never added to the
            // game later, while Jotunn registers its prefabs once ZNetScene wakes.
            if (ZNetScene.instance == null)
            {
                System.Console.WriteLine("[Warning:Jotunn] No ZNetScene: prefab " + prefab.name + " is not registered with the game.");
                return;
            }
            if (!ZNetScene.instance.m_prefabs.Contains(prefab))
            {
                ZNetScene.instance.m_prefabs.Add(prefab);
            }
        }
    }
}
