// Stands in for UnityEngine.Transform and RectTransform: a local position, rotation and scale under an
// optional parent, with world values worked out through the parent chain.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Transform _parent;
    internal List<Transform> _children = new();

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent => _parent;

    public int childCount => _children.Count;

    public Transform GetChild(int index) => _children[index];

    public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

    public Vector3 position
    {
        get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent is null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    public Vector3 eulerAngles => rotation.eulerAngles;

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 right => rotation * Vector3.right;

    public Vector3 TransformPoint(Vector3 position)
    {
        Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, position);
        return _parent is null ? p : _parent.TransformPoint(p);
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        Vector3 p = Quaternion.Inverse(localRotation) * ((_parent is null ? position : _parent.InverseTransformPoint(position)) - localPosition);
        return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
    }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
            return _parent is null ? local : _parent.localToWorldMatrix * local;
        }
    }

    public Matrix4x4 worldToLocalMatrix
    {
        get
        {
            var s = localScale;
            var inverse = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f / s.x, 1f / s.y, 1f / s.z))
                * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotation), Vector3.one)
                * Matrix4x4.TRS(-localPosition, Quaternion.identity, Vector3.one);
            return _parent is null ? inverse : inverse * _parent.worldToLocalMatrix;
        }
    }

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        bool wasActive = gameObject.activeInHierarchy;
        _parent?._children.Remove(this);
        _parent = parent;
        parent?._children.Add(this);
        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
            Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }
        if (wasActive != gameObject.activeInHierarchy) HostLoop.ActivationChanged(gameObject, !wasActive);
    }

    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t is not null; t = t._parent)
            if (t == parent) return true;
        return false;
    }

    // Finds a child by name, or a descendant by a "a/b" path.
    public Transform Find(string n)
    {
        Transform t = this;
        foreach (var part in n.Split('/'))
        {
            t = t._children.Find(c => c.name == part);
            if (t is null) return null;
        }
        return t;
    }

    public void SetAsFirstSibling() => MoveInParent(0);

    public void SetAsLastSibling() => MoveInParent(-1);

    void MoveInParent(int index)
    {
        // A root transform is left where it is, while Unity reorders it among the scene's root
        // objects.
        if (_parent is null) return;
        _parent._children.Remove(this);
        _parent._children.Insert(index < 0 ? _parent._children.Count : index, this);
    }
}

public class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

    // Offsets are the rectangle's corners relative to its anchors.
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set
        {
            Vector2 max = offsetMax;
            sizeDelta = max - value;
            anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
        }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set
        {
            Vector2 min = offsetMin;
            sizeDelta = value - min;
            anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
        }
    }

    // The size is the anchors' span in the parent rectangle plus sizeDelta.
    public Rect rect
    {
        get
        {
            Vector2 parentSize = _parent is RectTransform p ? p.rect.size : Vector2.zero;
            Vector2 size = Vector2.Scale(anchorMax - anchorMin, parentSize) + sizeDelta;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    // Corners in world space: lower left, upper left, upper right, lower right.
    public void GetWorldCorners(Vector3[] fourCornersArray)
    {
        Rect r = rect;
        fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
        fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMin + r.height, 0f));
        fourCornersArray[2] = TransformPoint(new Vector3(r.xMin + r.width, r.yMin + r.height, 0f));
        fourCornersArray[3] = TransformPoint(new Vector3(r.xMin + r.width, r.yMin, 0f));
    }
}
