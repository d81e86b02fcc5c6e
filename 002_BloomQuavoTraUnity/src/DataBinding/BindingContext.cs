/*
 * Keeps a data path for a UI object as a list of named or indexed nodes. It joins that list to a
 * prefix taken from another context, giving the full path that descendant bindings read. In
 * Relative mode the prefix is the whole path of the nearest context above. In Dynamic mode it is
 * the first linkDepth nodes of a context linked through content anchors, and when linked it
 * replaces the first two own nodes; Absolute mode has no prefix. The full path is built lazily on
 * the first read of Depth and rebuilt whenever IsNeedUpdating finds it stale. While running, a
 * rebuild stops the bindings this context governs, pushes the new path down to Relative child
 * contexts and then restarts those bindings.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Unity.UI.Extension;
using Tommy;
using UnityEngine;
using UnityEngine.Events;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public class BindingContext : MonoBehaviour, IListItem
    {
        private enum Mode
        {
            Absolute,   //绝对路径
            Relative,   //相对路径
            Dynamic,    //动态绑定
        }
        /// <summary>
        /// One path segment holding a Name, an Index, or both; GetFullPath prefers a non-blank Name
        /// when turning it into text.
        /// </summary>
        [Serializable]
        internal struct PathNode
        {
            public int Index;
            public string Name;

            /// <summary>
            /// Two empty names match whether null or "", otherwise the names must be equal; indices
            /// of zero or below all match one another, so (null,0) equals (null,-1), while positive
            /// indices must be equal.
            /// </summary>
            public bool Equals(PathNode other)
            {
                if (!(string.IsNullOrEmpty(Name) && string.IsNullOrEmpty(other.Name)))
                {
                    if (Name != other.Name) return false;
                }

                if (Index <= 0 && other.Index <= 0) return true;
                return Index == other.Index;
            }

            public override bool Equals(object obj)
            {
                if (obj == null) return false;
                return obj is PathNode && Equals((PathNode) obj);
            }

            public override int GetHashCode()
            {
                if (!string.IsNullOrEmpty(Name)) return Name.GetHashCode();
                return Index;
            }

            public static bool operator ==(PathNode a, PathNode b)
            {
                return a.Equals(b);
            }

            public static bool operator !=(PathNode a, PathNode b)
            {
                return !a.Equals(b);
            }
        }

        /// <summary>
        /// Scratch list shared by all instances and refilled on each OnEnable, so it carries
        /// nothing between calls.
        /// </summary>
        private static readonly List<UIContentAnchor> contentAnchorList = new List<UIContentAnchor>();

        /// <summary>
        /// Built lazily on first read; later changes come through UpdateOverridePathNodes or
        /// TryUpdatingInRunning.
        /// </summary>
        public int Depth
        {
            get
            {
                if (overridePathNodes == null) UpdateOverridePathNodes();
                return overridePathNodes.Count;
            }
        }
        
        [SerializeField]
        private Mode bindingMode;
        [SerializeField]
        private List<PathNode> pathNodes = new List<PathNode>()
        {
            
        };

        /// <summary>
        /// Full path made of the prefix copied from the target, followed by the own nodes that come
        /// after the Dynamic offset; it stays null until first built.
        /// </summary>
        private List<PathNode> overridePathNodes;
        
        /// <summary>
        /// Set only by _ParseAnchor; in Dynamic mode this context's first linkDepth nodes form the
        /// prefix.
        /// </summary>
        private BindingContext linkTarget;
        private int linkDepth;

        /// <summary>
        /// Rebuilds without stopping or restarting any binding, for use on enable or while the
        /// object is inactive.
        /// </summary>
        private void UpdateOverridePathNodes()
        {
            if (!IsNeedUpdating(out var target, out var target_depth, out var depth_offset))
                return;
            
            DoUpdateOverridePathNodes(target, target_depth, depth_offset);
        }

        /// <summary>
        /// Works out the target and prefix length for the current mode, then returns true when the
        /// stored full path is missing or differs from prefix plus own nodes; Absolute leaves
        /// target null and offset 0, so only the own nodes are compared.
        /// </summary>
        private bool IsNeedUpdating(out BindingContext target, out int target_depth, out int depth_offset)
        {
            target = null;
            depth_offset = 0;
            target_depth = 0;
            
            switch (this.bindingMode)
            {
                case Mode.Relative:
                {
                    // Starting from the parent skips this object's own context, and inactive
                    // ancestors count; reading target.Depth first builds the ancestor's path if it
                    // has none yet.
                    target = transform.parent.gameObject.GetComponentInParent<BindingContext>(true);
                    target_depth = target != null ? target.Depth : 0;
                    break;
                }
                case Mode.Dynamic:
                {
                    target = linkTarget;
                    target_depth = linkDepth;
                    // Dynamic own paths start with "Current" and a name (see GetCurrentPathName),
                    // and a link replaces those two nodes: own [Current, Hero, Level] with linked
                    // prefix [Team, 3] gives [Team, 3, Level].
                    depth_offset = target != null ? 2 : 0;
                    break;
                }
            }

            if (overridePathNodes == null) return true;
            
            var depth_index = 0;
            if (target != null)
            {
                // Checked before the loop below so it never indexes past the end of
                // overridePathNodes. Only the target's first target_depth nodes are the prefix.
                if (target_depth > overridePathNodes.Count) return true;
                while (depth_index < target_depth)
                {
                    if (target.overridePathNodes[depth_index] != overridePathNodes[depth_index])
                        return true;
                    depth_index++;
                }
            }

            // The length check runs before the suffix loop, which keeps that loop's indexing in
            // range; for example, a prefix of 3 and 2 own nodes after the offset need exactly 5
            // stored nodes.
            if (depth_index + (pathNodes.Count - depth_offset) != overridePathNodes.Count)
                return true;

            for (var i = 0; i < pathNodes.Count - depth_offset; i++)
            {
                if (overridePathNodes[depth_index + i] != pathNodes[i + depth_offset])
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Clears and refills the existing list rather than allocating a new one; target is only
        /// read when target_depth is above zero.
        /// </summary>
        private void DoUpdateOverridePathNodes(BindingContext target, int target_depth, int depth_offset)
        {
            if (overridePathNodes == null)
            {
                overridePathNodes = new List<PathNode>();
            }
            else
            {
                overridePathNodes.Clear();
            }

            for (int i = 0; i < target_depth; i++)
            {
                overridePathNodes.Add(target.overridePathNodes[i]);
            }

            for (var i = 0; i < pathNodes.Count - depth_offset; i++)
            {
                overridePathNodes.Add(pathNodes[i + depth_offset]);
            }
        }
        
        protected void Awake()
        {
            // The same delegate is used for AddListener in OnEnable and for RemoveListener in
            // OnDisable.
            parseAnchorAction = OnAnchorChanged;
        }

        protected void OnEnable()
        {
            contentAnchorList.Clear();
            // Collects the anchors on this object and on every ancestor, nearest first, inactive
            // ones included.
            GetComponentsInParent(true,contentAnchorList);
            if (bindingMode == Mode.Dynamic)
            {
                foreach (var anchor in contentAnchorList)
                {
                    if (anchor == null) continue;
                    if (anchor.onChange != null)
                    {
                        // Removing first keeps each anchor at a single registration, even if it
                        // was already listening.
                        anchor.onChange.RemoveListener(parseAnchorAction);
                    }
                    anchor.onChange.AddListener(parseAnchorAction);
                    listenedAnchors.Add(anchor);
                    // Links to the first active anchor whose current content parses; because of
                    // the break, the anchors above it are neither parsed nor listened to.
                    if (anchor.gameObject.activeInHierarchy
                        && anchor.CurrentContent != null 
                        && _ParseAnchor(anchor.CurrentContent))
                    {
                        parsedAnchorContent = anchor;
                        break;
                    }
                }
            }
            // Runs in every mode after any relink, so Depth reflects the new prefix.
            UpdateOverridePathNodes();
        }

        protected void OnDisable()
        {
            // The anchors listened to at enable, which are no longer parents if this object was
            // moved to another hierarchy since.
            foreach (var anchor in listenedAnchors)
            {
                if (anchor == null) continue;
                if (anchor.onChange != null)
                {
                    anchor.onChange.RemoveListener(parseAnchorAction);
                }
            }
            listenedAnchors.Clear();
        }

        protected void OnTransformParentChanged()
        {
            // Only re-resolves while enabled and active in the hierarchy; otherwise OnEnable
            // rebuilds later.
            if (!this.enabled) return;
            if (!gameObject.activeInHierarchy) return;
            TryUpdatingInRunning();
        }

        /// <summary>
        /// Live rebuild that does nothing unless the path changed; affected bindings are stopped
        /// before the path changes and restarted after it.
        /// </summary>
        private void TryUpdatingInRunning()
        {
            if (!IsNeedUpdating(out var target, out var target_depth, out var depth_offset))
                return;

            CollectAffectedDataBindingChildren(this);
            try
            {
                foreach (var data in TempDataBindingChildren)
                {
                    if (data.IsBinding)
                    {
                        data.StopBinding();
                    }
                }

                DoUpdateOverridePathNodes(target, target_depth, depth_offset);
                UpdateOverridePathNodesToChildren();
            }
            finally
            {
                // The collected list is sorted by descending DefaultExecutionOrder, so reversing
                // it restarts the lowest order first; the finally block restarts bindings even if
                // the update throws.
                TempDataBindingChildren.Reverse();
                foreach (var data in TempDataBindingChildren)
                {
                    // Rechecks each binding after the update, skipping ones now inactive or
                    // already bound again.
                    if (!data.gameObject.activeInHierarchy) continue;
                    if(data.IsBinding) continue;
                    // Ownership walk through Relative contexts: each one inherits from the next
                    // context above its parent, so a binding belongs to this context when that
                    // chain reaches it; an Absolute or Dynamic context, or one with no parent,
                    // ends the walk.
                    var affecter = data.GetComponentInParent<BindingContext>();
                    while (affecter != null)
                    {
                        if (affecter == this
                            || affecter.bindingMode != Mode.Relative
                            || affecter.transform.parent == null)
                            break;
                        affecter = affecter.transform.parent.GetComponentInParent<BindingContext>();
                    }
                    if (affecter != this) continue;
                    data.StartBinding();
                }
            }
        }

        /// <summary>
        /// Scratch list shared by all contexts; CollectAffectedDataBindingChildren fills it and
        /// TryUpdatingInRunning uses it at once.
        /// </summary>
        private static readonly List<IDBaseDataBinding> TempDataBindingChildren = new List<IDBaseDataBinding>();
        private static void CollectAffectedDataBindingChildren(BindingContext bc)
        {
            TempDataBindingChildren.Clear();
            // Includes bindings on this object itself, but only active ones.
            bc.transform.GetComponentsInChildren(false,TempDataBindingChildren);
            for (var i = 0; i < TempDataBindingChildren.Count; i++)
            {
                var data = TempDataBindingChildren[i];
                
                // Same ownership walk as in TryUpdatingInRunning's restart loop.
                var affecter = data.GetComponentInParent<BindingContext>();
                while (affecter != null)
                {
                    if(affecter == bc
                       || affecter.bindingMode != Mode.Relative
                       || affecter.transform.parent == null)
                        break;
                    affecter = affecter.transform.parent.GetComponentInParent<BindingContext>();
                }
                
                if (affecter != bc)
                {
                    // The post-decrement keeps i on the element that slid into the removed slot.
                    TempDataBindingChildren.RemoveAt(i--);
                }
            }
            TempDataBindingChildren.Sort(CompareExecuteOrder);
        }

        private static readonly string[] COUNT_STRING_ARRAY = { "Count"};
        /// <summary>
        /// Sibling indices that MovePathIndex records while climbing from linkTarget, deepest
        /// first, with room for 16 levels.
        /// </summary>
        private static readonly int[] TempChildIndexArr = new int[16];
        
        /// <summary>
        /// Called for list items built from a template, and acts only on the copy made directly
        /// from the template; it writes the item's index or name into the last own node, or appends
        /// a new node, then refreshes the path.
        /// </summary>
        public void OnInstantiateFromTemplate(GameObject template, GameObject origin, GameObject instance, int index,
            string name)
        {
            if (template != origin) return;

            // i points at the last own node; with no nodes it becomes 0, so the item is appended
            // as the only node.
            var i = pathNodes.Count - 1;
            if (i < 0)
            {
                i++;
            }
            else
            {
                var v = pathNodes[i];
                // A last node with an index or a name is replaced or extended; one with neither
                // keeps i and is overwritten below.
                if (v.Index >= 0 || !string.IsNullOrEmpty(v.Name))
                {
                    if (v.Index >= 0)
                    {
                        // If the same index is already stored there is nothing to do; otherwise
                        // the slot is rewritten as an index-only node.
                        if (index == v.Index) return;
                        name = null;
                    }
                    else
                    {
                        if (name == v.Name) return;
                        // Tries the new name in place of the old one and keeps it, returning at
                        // once, when BindingHelper reports this context validating deeper than
                        // this slot; otherwise it restores the old node and appends after it.
                        pathNodes[i] = new PathNode() { Name = name, Index = -1 };
                        if (Singleton<BindingHelper>.Instance.GetContextValidateDepth(this) > i) return;
                        pathNodes[i] = v;
                        i++;
                    }
                }
            }

            if (i < pathNodes.Count)
            {
                pathNodes[i] = new PathNode() { Name = name, Index = index };
            }
            else
            {
                // Prefers a name node when the config accepts one at depth i and falls back to an
                // index-only node; after the append, [Bag] with item 3 named Sword becomes [Bag,
                // Sword] or [Bag, 3].
                if (index >= 0 && !string.IsNullOrEmpty(name))
                {
                    pathNodes.Add(new PathNode() { Name = name, Index = -1 });
                    if (Singleton<BindingHelper>.Instance.GetContextValidateDepth(this) <= i)
                    {
                        pathNodes[i] = new PathNode() { Name = null, Index = index };
                    }
                }
                else
                {
                    pathNodes.Add(new PathNode() { Name = name, Index = index });
                }
            }

            // Active objects rebuild live so their bindings restart; inactive ones only recompute
            // the path.
            if (gameObject.activeInHierarchy)
            {
                TryUpdatingInRunning();
            }
            else
            {
                UpdateOverridePathNodes();
            }
        }

        /// <summary>
        /// Replaces the own nodes: strings become name nodes, ints become index nodes, and anything
        /// else is logged and dropped; an inactive object keeps its old full path until it is
        /// rebuilt, for example in OnEnable.
        /// </summary>
        public void SetAsRoot(params object[] args)
        {
            pathNodes.Clear();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] is string)
                {
                    pathNodes.Add(new PathNode() { Name = (string)args[i], Index = -1 });
                }
                else if(args[i] is int)
                {
                    pathNodes.Add(new PathNode() { Name = null, Index = (int)args[i]});
                }
                else
                {
                    Log.Error("Bad args[{0}]: {1}", i, args[i]);
                }
            }

            if (gameObject.activeInHierarchy)
            {
                TryUpdatingInRunning();
            }
        }

        /// <summary>
        /// depthIndex counts in the full path; a value equal to Depth appends a node and a larger
        /// one is ignored. Below Depth it maps to an own node counted back from the end. With full
        /// depth 5 and 2 own nodes, depthIndex 4 gives child_depth 1 and index_bias 1. depthIndex 2
        /// gives -1, a prefix node owned by another context, and is ignored.
        /// </summary>
        public void UpdatePathNodeValue(int depthIndex, string name, int index)
        {
            if (depthIndex > Depth) return;
            var pathNode = new PathNode()
            {
                Name = name,
                Index = index
            };
            if (depthIndex >= Depth)
            {
                pathNodes.Add(pathNode);
            }
            else
            {
                var child_depth = overridePathNodes.Count - depthIndex;
                var index_bias = pathNodes.Count - child_depth;
                if (index_bias >= 0)
                {
                    pathNodes[index_bias] = pathNode;
                }
            }

            if (gameObject.activeInHierarchy)
            {
                TryUpdatingInRunning();
            }
        }

        private void UpdateOverridePathNodesToChildren()
        {
            UpdateOverridePathNodesToChildren(transform);
        }

        /// <summary>
        /// Walks active children: plain objects are passed through, and Relative contexts recompute
        /// and then continue from themselves; Absolute or Dynamic contexts end the descent, since
        /// their path does not come from here.
        /// </summary>
        private void UpdateOverridePathNodesToChildren(Transform node)
        {
            foreach (Transform child in node)
            {
                if (child.gameObject.activeSelf)
                {
                    if (!child.TryGetComponent(out BindingContext context))
                    {
                        UpdateOverridePathNodesToChildren(child);
                    }
                    else if (context.bindingMode == Mode.Relative)
                    {
                        context.UpdateOverridePathNodes();
                        context.UpdateOverridePathNodesToChildren(context.transform);
                    }
                }
            }
        }

        /// <summary>
        /// Turns each full-path node into text: a non-blank name, else DBase's name for the index,
        /// else the index as digits; the caller disposes the returned array.
        /// </summary>
        public DisposableArray<string> GetFullPath()
        {
            var full_path = new DisposableArray<string>(Depth);
            var span = full_path.Span;
            for (int index = 0; index < Depth; index++)
            {
                var node = overridePathNodes[index];
                if (!string.IsNullOrWhiteSpace(node.Name))
                {
                    span[index] = node.Name;
                }
                else if(DBase.Instance.TryGetIndexPathName(node.Index, out var name))
                {
                    span[index] = name;
                }
                else
                {
                    span[index] = node.Index.ToString();
                }
            }
            return full_path;
        }

        /// <summary>
        /// Returns false, with null and -1, past the end of the full path.
        /// </summary>
        public bool GetPathValue(int depthIndex, out string name, out int index)
        {
            name = null;
            index = -1;
            if (depthIndex >= Depth) return false;

            var node = overridePathNodes[depthIndex];
            name = node.Name;
            index = node.Index;
            return true;
        }
        
        /// <summary>
        /// Steps the deepest indexed node of the full path to the next or previous element,
        /// wrapping at the collection's Count; without a link the new index is written here, and
        /// with a link it tries to relink to the sibling item holding that index.
        /// </summary>
        public void MovePathIndex(bool reverse = false)
        {
            var depth_index = Depth - 1;
            if (depth_index < 0) return;
            
            var value = -1;
            // Scans from the deepest node for one with a non-negative index.
            for (; depth_index >= 0; depth_index--)
            {
                GetPathValue(depth_index, out _, out value);
                if (value >= 0) break;
            }
            
            if(depth_index < 0) return;

            var path_index = depth_index - Depth;
            if (path_index >= 0) return;

            // The negative offset cuts the path at the indexed node and appends "Count": for full
            // path [Bag, 2, Attr], depth_index is 1 and path_index is -2, giving the query path
            // [Bag, Count].
            using var full_path
                = Singleton<BindingHelper>.Instance.GetBindingPath(this.gameObject, COUNT_STRING_ARRAY, path_index);
            if (!DBase.Instance.Query(full_path.Span, out int count)) return;

            // Wraps both ways: with count 5, forward from 4 gives 0 and backward from 0 gives 4.
            value += reverse ? -1 : 1;
            if(value < 0) value = count - 1;
            if (value >= count) value = 0;

            using var own_path = GetFullPath();

            // Without a linked target the index is changed directly in this path.
            if (linkTarget == null)
            {
                UpdatePathNodeValue(depth_index, null, value);
                return;
            }

            // Climbs from linkTarget until it meets a context whose full path equals this one's,
            // recording the sibling index of every node passed so the same position can be found
            // under another sibling.
            var target_tr = linkTarget.transform;
            var child_index = 0;
            while (target_tr != null)
            {
                if (!target_tr.TryGetComponent(out BindingContext bc))
                {
                    if(target_tr.transform.parent == null) break;
                    
                    TempChildIndexArr[child_index++] = target_tr.transform.GetSiblingIndex();
                    
                    target_tr = target_tr.transform.parent; 
                    continue;
                }

                using var bc_path = bc.GetFullPath();
                
                if(!own_path.Span.SequenceEqual(bc_path.Span) )
                {
                    if(target_tr.transform.parent == null) break;
                    
                    TempChildIndexArr[child_index++] = target_tr.transform.GetSiblingIndex();
                    
                    target_tr = target_tr = target_tr.transform.parent; 
                    continue;
                }
                
                // Tries each sibling of the matching node in the move direction, wrapping around,
                // and follows the recorded indices back down. The first context found whose node
                // at depth_index holds the new value becomes the link through ParseAnchor. If none
                // does, nothing changes.
                var total_sibling = target_tr.transform.parent.childCount;
                var start_index = target_tr.transform.GetSiblingIndex();
                for (var sibling_index = 1; sibling_index <= total_sibling; sibling_index++)
                {
                    var index = start_index + sibling_index * (reverse ? -1 : 1);
                    if (index < 0)
                    {
                        index += total_sibling;
                    }
                    else if (index >= total_sibling)
                    {
                        index -= total_sibling;
                    }

                    var tr = target_tr.transform.parent.GetChild(index);
                    for (var i = child_index - 1; i >= 0; i--)
                    {
                        tr = tr.GetChild(TempChildIndexArr[i]);
                    }
                    if (tr.TryGetComponent(out BindingContext context)
                        && context.GetPathValue(depth_index, out _, out var index_val)
                        && index_val == value)
                    {
                        ParseAnchor(context);
                        return;
                    }
                }

                return;
            }
            
            // Reached when the climb hits a root without a matching context, so the index is
            // written directly.
            UpdatePathNodeValue(depth_index, null, value);
        }
        
        /// <summary>
        /// Caches the attribute per concrete type, including a null result for types that lack one.
        /// </summary>
        private static DefaultExecutionOrder GetDefaultExecutionOrder(IDBaseDataBinding a)
        {
            var type = a.GetType();
            if (!DBaseDataBindingExecutionOrder.TryGetValue(type, out var executionOrder))
            {
                executionOrder =
                    (DefaultExecutionOrder)Attribute.GetCustomAttribute(a.GetType(), DefaultExecutionOrderType);
                DBaseDataBindingExecutionOrder.Add(type, executionOrder);
            }

            return executionOrder;
        }
        
        static readonly Type DefaultExecutionOrderType = typeof(DefaultExecutionOrder);
        private static readonly Dictionary<Type, DefaultExecutionOrder> DBaseDataBindingExecutionOrder
            = new Dictionary<Type, DefaultExecutionOrder>();

        /// <summary>
        /// Sorts higher DefaultExecutionOrder first, counting a missing attribute as 0.
        /// </summary>
        private static int CompareExecuteOrder(IDBaseDataBinding a, IDBaseDataBinding b)
        {
            var attributeA = GetDefaultExecutionOrder(a);
            var attributeB = GetDefaultExecutionOrder(b);
            var orderA = attributeA == null ? 0 : attributeA.order;
            var orderB = attributeB == null ? 0 : attributeB.order;
            return orderB - orderA;
        }

        /// <summary>
        /// Anchor whose content this context last linked to; only that anchor may clear the link
        /// with a null value.
        /// </summary>
        private UIContentAnchor parsedAnchorContent;
        private readonly List<UIContentAnchor> listenedAnchors = new List<UIContentAnchor>();
        private UnityAction<object,  UIContentAnchor> parseAnchorAction;

        /// <summary>
        /// Ignores inactive objects and null content, and ignores a null anchor value unless it
        /// comes from the anchor last parsed; on success it refreshes live, then records the
        /// anchor.
        /// </summary>
        public void OnAnchorChanged(object anchor, UIContentAnchor content)
        {
            if (!gameObject.activeInHierarchy) return;
            if (content == null) return;
            if (anchor == null && content != parsedAnchorContent) return;
            if (_ParseAnchor(anchor))
            {
                TryUpdatingInRunning();
                parsedAnchorContent = content;
            }
        }

        private static readonly List<BindingContext> TempBindingContextList = new List<BindingContext>();

        /// <summary>
        /// Offers the anchor to this context and every active descendant context; each Dynamic one
        /// that accepts it refreshes live.
        /// </summary>
        public void ParseAnchor(object anchor)
        {
            TempBindingContextList.Clear();
            GetComponentsInChildren(false, TempBindingContextList);
            for (int i = 0; i < TempBindingContextList.Count; i++)
            {
                var context = TempBindingContextList[i];
                if (context._ParseAnchor(anchor))
                {
                    context.TryUpdatingInRunning();
                }
            }
        }

        /// <summary>
        /// Returns true when the link was changed or confirmed, and non-Dynamic contexts refuse.
        /// Passing this context itself re-resolves against the current link. Anything that is not a
        /// BindingContext, or null, clears the link and succeeds. A context is accepted only when
        /// BindingHelper finds the level declared for this context's current name in its path; that
        /// level becomes linkDepth.
        /// </summary>
        private bool _ParseAnchor(object anchor)
        {
            if (bindingMode != Mode.Dynamic) return false;

            var target = anchor as BindingContext;
            if (target == this)
            {
                if (target.linkTarget == null) return false;
                target = target.linkTarget;
            }

            if (target == null)
            {
                if (this.linkTarget != null)
                {
                    this.linkTarget = null;
                    this.linkDepth = 0;
                }

                return true;
            }

            var depth = BindingHelper.Instance.GetContextCurrentPathDepth(target, GetCurrentPathName());
            if (depth <= 0) return false;
            linkDepth = depth;
            linkTarget = target;
            return true;
        }
        
        /// <summary>
        /// Reads the name from own nodes shaped [Current, name, ...]: [Current, Hero, Level] gives
        /// Hero, and any other shape gives null.
        /// </summary>
        public string GetCurrentPathName()
        {
            if (pathNodes.Count <= 1) return null;
            if (pathNodes[0].Name != "Current") return null;
            var node = pathNodes[1];
            if(node.Index >= 0) return null;
            return node.Name;

        }
    }
}
