// Stand-in for KSP's internal (IVA) space (Assembly-CSharp): the cockpit model, its props and
// the props' modules.
using System.Collections.Generic;
using UnityEngine;

public class InternalModel : MonoBehaviour
{
    public readonly List<InternalProp> props = new List<InternalProp>();
}

public class InternalProp : MonoBehaviour
{
    public string propName;
    public int propID;
    public Part part;
    public readonly List<InternalModule> internalModules = new List<InternalModule>();

    /// <summary>The named transform anywhere under the prop, or null.</summary>
    public Transform FindModelTransform(string childName) { return Find(transform, childName); }

    private static Transform Find(Transform t, string childName)
    {
        if (t.name == childName) return t;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform found = Find(t.GetChild(i), childName);
            if (found != null) return found;
        }
        return null;
    }
}

public class InternalModule : MonoBehaviour
{
    public InternalProp internalProp;
    private BaseFieldList fields;
    public Part part { get { return internalProp != null ? internalProp.part : null; } }
    public Vessel vessel { get { return part != null ? part.vessel : null; } }
    public BaseFieldList Fields { get { return fields ?? (fields = new BaseFieldList(this)); } }

    /// <summary>Stand-in only: what KSP does with the prop's MODULE node: the [KSPField]s, then OnLoad.</summary>
    public void Load(ConfigNode node)
    {
        Fields.Load(node);
        OnLoad(node);
    }

    public virtual void OnLoad(ConfigNode node) { }
}
