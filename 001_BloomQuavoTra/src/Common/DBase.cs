/*
 * Keeps a tree of string-keyed nodes under one root, where a node may hold a typed value, a link
 * that mirrors another node, or a list that shows another node's children as numbered entries.
 * Writes from DBase.Set, Link, List and Delete end in TreeNode.SetNodeData. That method stashes
 * the old data in a static cache, updates the child-data flags up the parent chain, commits the
 * new data and publishes Created, Updated or Deleted to existence, child-existence and typed-data
 * subscribers. While deferred publishing is on, the caches keep collecting changes, and turning it
 * off flushes them in one ordered pass. Path segments can also be given as integer indexes that
 * decode to registered names, special names or numbers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

using MS.CommonUtils;

namespace Bloom.QuavoTra.Common
{
    /// <summary>
    /// Singleton front end. Every public path method resolves its path against treeRoot and
    /// forwards to the TreeNode found or created there.
    /// </summary>
    public class DBase : Singleton<DBase>
    {
        /// <summary>
        /// Change kind given to existence subscribers. Created means the node went from absent to
        /// present, Updated means it stayed present with new data, and Deleted means it became
        /// absent.
        /// </summary>
        public enum DataExistence
        {
            Keep = 0,

            Deleted,
            Created,
            Updated,
        }

        /// <summary>
        /// Pool that supplies every TreeNode. Register swaps in a fresh lazy pool of subclass T, so
        /// a node handed out earlier goes back into whichever pool is current when it is retained.
        /// </summary>
        protected class TreeNodePool
        {
            private static Lazy<IObjectPool<TreeNode>> lazyInstance = new Lazy<IObjectPool<TreeNode>>(CreateSingleton);

            public static void Register<T>() where T : TreeNode, new()
            {
                lazyInstance = new Lazy<IObjectPool<TreeNode>>(CreateSingleton<T>);
            }

            private static IObjectPool<TreeNode> CreateSingleton<T>() where T : TreeNode, new()
            {
                return new AutoAllocatePool<T, TreeNode>();
            }

            public static IObjectPool<TreeNode> Instance => lazyInstance.Value;

            private static IObjectPool<TreeNode> CreateSingleton()
            {
                return new AutoAllocatePool<TreeNode>();
            }
        }

        /// <summary>
        /// A node is itself the dictionary of its children by name. It also carries its own data
        /// object, a derived child-data flag, its subscriber sets and its parent, name and depth.
        /// </summary>
        protected class TreeNode
            : Dictionary<string, TreeNode>
        {
            /// <summary>
            /// Returned by the subscribe and unsubscribe methods; DBase turns some of these into
            /// log warnings.
            /// </summary>
            public enum SubscribeResult
            {
                Success = 0,
                TypeMisMatch = -1,
                Duplicate = -2,
                NotExist = -3,
                NoSubscriber = -4,
            }

            /// <summary>
            /// Self covers the three subscription kinds held on one node. Hierarchy makes
            /// HasSubscribe also look through all descendants.
            /// </summary>
            [Flags]
            public enum SubscribeType
            {
                None = 0,
                Existence = 1,
                Data = 2,
                Children = 4,
                Self = 1 | 2 | 4,
                Hierarchy = 8,
                Any = Self | Hierarchy,
            };

            /// <summary>
            /// Chain of nodes already walked while iterating through links. From points to the
            /// trace of the node whose link led here, so a key met under an earlier node is not
            /// visited again.
            /// </summary>
            public class IterateTrace
            {
                public TreeNode Node;
                public IterateTrace From;

                /// <summary>
                /// True when the trace's node, or any node further back along From, has a child
                /// with this key that holds data.
                /// </summary>
                public bool HasBeenIterated(string key)
                {
                    var cn = Node.QueryNode(key, false);
                    if (cn != null && cn.HasData)
                        return true;
                    return From != null && From.HasBeenIterated(key);
                }

                /// <summary>
                /// A match that has no child data of its own only counts when the earlier node's
                /// child is a link with child data. A match without children counts as soon as the
                /// key was seen anywhere in the chain.
                /// </summary>
                public bool HasBeenIterated(string key, TreeNode node)
                {
                    if (!HasBeenIterated(key))
                        return false;
                    if (!node.hasChildData)
                        return true;
                    var cn = Node.QueryNode(key, false);
                    if (cn != null && cn.hasChildData && cn.data != null && cn.data is LinkData)
                        return true;
                    return From != null && From.HasBeenIterated(key, node);
                }

                /// <summary>
                /// Follows the key to the first node in the chain that has it. The returned trace
                /// starts a new chain with no From, and null means no node in the chain has the
                /// key.
                /// </summary>
                public IterateTrace TraceChild(string key)
                {
                    var cn = Node.QueryNode(key, false);
                    if (cn != null)
                        return new IterateTrace() { Node = cn };
                    if (From != null)
                        return From.TraceChild(key);
                    return null;
                }
            }

            /// <summary>
            /// Base of everything a node can hold. Node is the owner, and committed is set by
            /// Commit and cleared again by Stash and Retain.
            /// </summary>
            public abstract class NodeData
            {
                public TreeNode Node { get; set; }
                protected bool committed { get; private set; }

                //================ Abstract ================
                public abstract bool IsIndependent { get; }
                /// <summary>
                /// ContainsData tells whether the node has a value of its own, and
                /// ContainsChildData whether the data makes the node count as having children.
                /// IsIndependent decides whether CloneNodeTreeData copies the data, since only
                /// independent data is cloned.
                /// </summary>
                public abstract bool ContainsData { get; }
                public abstract bool ContainsChildData { get; }
                public abstract bool TryGet<T>(out T value);
                public abstract NodeData Clone();
                public abstract bool CompareData(NodeData other);

                //================ Virtual ================
                public virtual void DebugPrint(IteratePath path)
                {

                }

                /// <summary>
                /// Default does nothing; LinkData overrides it to walk the target's children as if
                /// they belonged to Node.
                /// </summary>
                public virtual void IterateAll(IterateTrace trace, IteratePath path, Action<TreeNode, IteratePath> callback)
                {

                }

                /// <summary>
                /// Reached from TreeNode.GetData only when the path is non-empty. It resolves the
                /// first key among Node's own children and hands the rest of the path to that
                /// child.
                /// </summary>
                public virtual bool TryGet<T>(ReadOnlySpan<string> path, out T value)
                {
                    var key = path[0];
                    if (Node.TryGetValue(key, out var child))
                        return child.GetData(path.Slice(1), out value);
                    value = default;
                    return false;
                }
                /// <summary>
                /// Subclasses also clear their fields and return the object to its pool. After
                /// Retain the object must no longer be used by the caller.
                /// </summary>
                public virtual void Retain()
                {
                    committed = false;
                }

                /// <summary>
                /// SetNodeData calls this after the node's flags have been updated, so subclasses
                /// can subscribe to other nodes at that point.
                /// </summary>
                public virtual void Commit()
                {
                    committed = true;
                }

                /// <summary>
                /// SetNodeData calls this on the outgoing data before caching it as the old value.
                /// Subclasses drop the subscriptions and derived nodes they created.
                /// </summary>
                public virtual void Stash()
                {
                    committed = false;
                }

                /// <summary>
                /// Called on the data of the nearest node at or above `node` that holds data, once
                /// `node` gains its first own subscription. Links use it to materialize data for
                /// that descendant.
                /// </summary>
                public virtual void PostNodeFirstTimeSubscribe(TreeNode node)
                {

                }

                /// <summary>
                /// Counterpart of the first-subscribe hook, called once `node` loses its last own
                /// subscription.
                /// </summary>
                public virtual void PostNodeLastTimeUnsubscribe(TreeNode node)
                {

                }

                /// <summary>
                /// Lets data report extra children, ones the node does not physically own, to a new
                /// child-existence subscriber.
                /// </summary>
                public virtual void InvokeChildrenExistCallback(TreeNode node, Action<string, bool> callback)
                {

                }

                /// <summary>
                /// Used when data is replaced a second time in one batch. The data is unsubscribed,
                /// then returned to its pool, because it is not the cached old value.
                /// </summary>
                public void Drop()
                {
                    Stash();
                    Retain();
                }
            }

            /// <summary>
            /// Plain typed value. It counts as self data and never as child data.
            /// </summary>
            public class NodeData<T> : NodeData
            {
                public T Value { get; set; }

                public override void DebugPrint(IteratePath path)
                {
                    Log.Info("DBase", "{0} = {1}", string.Join(".", path.Span.ToArray()), Value);
                }

                //================ Abstract ================
                public override bool IsIndependent => true;
                public override bool ContainsData => true;
                public override bool ContainsChildData => false;

                /// <summary>
                /// Succeeds only when U is exactly T. For example, NodeData&lt;int&gt; read as long
                /// or as object fails and gives default.
                /// </summary>
                public override bool TryGet<U>(out U value)
                {
                    value = default;
                    if (!(this is NodeData<U> data))
                        return false;
                    value = data.Value;
                    return true;
                }

                /// <summary>
                /// Fresh pooled copy with the same owner and value. CloneNodeTreeData re-points
                /// Node afterwards.
                /// </summary>
                public override NodeData Clone()
                {
                    var p = NodeDataPool<T>.Instance.Request();
                    p.Node = Node;
                    p.Value = Value;
                    return p;
                }

                /// <summary>
                /// Clears the value so pooled objects do not keep references, then releases itself.
                /// </summary>
                public override void Retain()
                {
                    base.Retain();
                    Value = default;
                    NodeDataPool<T>.Instance.Release(this);
                }

                /// <summary>
                /// SetNodeData uses this to skip writes of an equal value, and to cancel a change
                /// that restores the cached old value within a batch.
                /// </summary>
                public override bool CompareData(NodeData other)
                {
                    if (other is NodeData<T> data)
                        return Equals(Value, data.Value);
                    return false;
                }
            }

            /// <summary>
            /// Makes Node mirror Target. Reads go to Target, and Target's children appear as Node's
            /// children. Descendants of Node that get subscribed receive their own dependent links
            /// to the node at the same relative path under Target.
            /// </summary>
            public class LinkData : NodeData
            {
                /// <summary>
                /// False for links created for subscribed descendants. Such links are not copied by
                /// CloneNodeTreeData and are removed when the parent link is stashed.
                /// </summary>
                private bool isIndependent = true;
                /// <summary>
                /// Snapshot of Target.HasSelfData, taken at Commit and again whenever the target
                /// publishes an update.
                /// </summary>
                private bool containsData = false;

                /// <summary>
                /// Built once in the constructor, so subscribing and unsubscribing pass the same
                /// delegate without allocating each time.
                /// </summary>
                private Action<DataExistence> dataSubscription;
                private Action<string, bool> childSubscription;
                private Action<DataExistence> descendantSubscription;

                public LinkData()
                {
                    descendantSubscription = OnTargetDescendantExistenceChanged;
                    dataSubscription = OnTargetExistenceChanged;
                    childSubscription = OnTargetChildExistenceChanged;
                    isIndependent = true;
                }

                public override void DebugPrint(IteratePath path)
                {
                    if (Target.data != null)
                        Target.data.DebugPrint(path);
                }

                /// <summary>
                /// Walks Target's children under Node's path. A key already seen through the trace
                /// is skipped, and so is a child whose links lead back to an ancestor of the trace
                /// node, which would recurse forever. A chained link on Target is then followed
                /// with a trace that extends the current one.
                /// </summary>
                public override void IterateAll(IterateTrace trace, IteratePath path, Action<TreeNode, IteratePath> callback)
                {
                    foreach (var pair in Target)
                    {
                        var key = pair.Key;
                        if (trace.HasBeenIterated(key, pair.Value))
                            continue;
                        if (trace.Node.IsCycleTarget(pair.Value))
                            continue;

                        // A locked path prefix, as set by DebugPrintAll, lets the walk enter only
                        // the child whose key matches the next prefix segment.
                        if (path.CanAppend)
                            path.Append(key);
                        else if (!path.Unlock(key))
                            continue;

                        pair.Value.IterateAll(path, callback, trace.TraceChild(key));

                        if (path.CanRemove)
                            path.Remove();
                        else
                            path.Lock(key);
                    }
                    if (Target.data != null)
                    {
                        Target.data.IterateAll(
                            new IterateTrace { Node = Node, From = trace },
                            path, callback
                        );
                    }
                }

                /// <summary>
                /// IsAncesor is passed as parse_array when the target is deleted. True makes the
                /// deletion of Node shift following numbered siblings and lower Count.
                /// </summary>
                public TreeNode Target { get; set; }
                public bool IsAncesor { get; set; }

                //================ Abstract ================
                public override bool IsIndependent => isIndependent;
                public override bool ContainsData => containsData;
                /// <summary>
                /// Child data comes live from Target, but ContainsData is the cached snapshot.
                /// </summary>
                public override bool ContainsChildData => Target != null ? Target.hasChildData : false;

                /// <summary>
                /// The whole path is resolved under Target. With a linking to x, reading a.b
                /// returns x.b.
                /// </summary>
                public override bool TryGet<T>(ReadOnlySpan<string> path, out T value)
                {
                    return Target.GetData(path, out value);
                }

                public override bool TryGet<T>(out T value)
                {
                    if (Target.data != null)
                        return Target.data.TryGet(out value);
                    value = default;
                    return false;
                }

                /// <summary>
                /// `node` is a descendant of Node that just got its first subscription and has no
                /// data of its own. The link subscribes, with priority, to the matching node under
                /// Target. With the initial callback, an already published target fires Created and
                /// builds links under Node. If this link was already subscribed there, it tries to
                /// link just this descendant.
                /// </summary>
                public override void PostNodeFirstTimeSubscribe(TreeNode node)
                {
                    if (node == Node)
                        return;
                    if (node.data != null)
                        return;
                    var target = GetTargetDescendantNode(node, Node, Target);
                    if (target.SubscribeExistence(descendantSubscription, true, true) == SubscribeResult.Duplicate)
                        TryCreateDescendantLink(node, target);
                }

                /// <summary>
                /// Reverses the first-subscribe hook: stop watching the mirrored target node, then
                /// drop the dependent link the descendant may hold or let the empty leaf be
                /// released.
                /// </summary>
                public override void PostNodeLastTimeUnsubscribe(TreeNode node)
                {
                    if (node == Node)
                        return;
                    if (node.data != null && node.data.IsIndependent)   // 不会走到
                        return;

                    var target = GetTargetDescendantNode(node, Node, Target);
                    target.UnsubscribeExistence(descendantSubscription);

                    if (node.data != null)   // DBase内部订阅时可能会创建数据
                        node.DeleteData(true, false);
                    else
                        node.TryRetainEmptyLeaf();
                }

                /// <summary>
                /// Reports Target's children that hold data and that Node does not itself contain.
                /// Keys are gathered first so the callbacks can change the tree without disturbing
                /// the enumeration. Chained links on Target then report theirs.
                /// </summary>
                public override void InvokeChildrenExistCallback(TreeNode node, Action<string, bool> callback)
                {
                    var keys = ListPool<string>.Request();
                    foreach (var pair in Target)
                    {
                        if (!pair.Value.HasData)
                            continue;
                        if (node.ContainsKey(pair.Key))
                            continue;

                        keys.Add(pair.Key);
                    }
                    foreach (var key in keys)
                        callback(key, true);
                    keys.Clear();
                    ListPool<string>.Release(keys);

                    if (Target.data != null)
                        Target.data.InvokeChildrenExistCallback(node, callback);
                }

                /// <summary>
                /// Copies all link settings, so a clone made by OnTargetExistenceChanged still
                /// holds the containsData value from before the update.
                /// </summary>
                public override NodeData Clone()
                {
                    var p = LinkDataPool.Instance.Request();
                    p.Node = Node;
                    p.Target = Target;
                    p.isIndependent = isIndependent;
                    p.containsData = containsData;
                    p.IsAncesor = IsAncesor;
                    return p;
                }

                /// <summary>
                /// Links never compare equal, so setting any link always replaces the current data.
                /// A cached old link also never cancels a later change.
                /// </summary>
                public override bool CompareData(NodeData other)
                {
                    return false;
                }

                /// <summary>
                /// Clears the link fields and returns the object to the link pool.
                /// </summary>
                public override void Retain()
                {
                    base.Retain();
                    Target = null;
                    Node = null;
                    isIndependent = true;
                    LinkDataPool.Instance.Release(this);
                }

                /// <summary>
                /// Deletes dependent links under Node that point into this link's target area,
                /// meaning the mirror of their own path or a direct child of Target. Descendants
                /// come out deepest first. GetTargetDescendantNode creates mirror nodes under
                /// Target as it looks.
                /// </summary>
                public override void Stash()
                {
                    if (Node.Count > 0)
                    {
                        var queue = IteratingNodePool.Request();
                        Node.EnqueueAllDescendantNodes(queue);
                        while (queue.Count > 0)
                        {
                            var d = queue.Dequeue();
                            if (d.data is LinkData l)
                            {
                                if (GetTargetDescendantNode(d, Node, Target) == l.Target
                                    || l.Target.parent == Target)
                                    d.DeleteData(false, false);
                            }
                        }
                        IteratingNodePool.Release(queue);
                    }

                    // Unsubscribes everything Commit and later descendant subscriptions attached
                    // to Target and its descendants.
                    Target.UnsubscribeExistence(dataSubscription);
                    Target.UnsubscribeChildExistence(childSubscription);
                    UnsubscribeAllDescendantLink(Target);
                }

                /// <summary>
                /// containsData is read first so the publish that follows SetNodeData sees the
                /// target's state. Links are created for descendants that were already subscribed
                /// before this link existed.
                /// </summary>
                public override void Commit()
                {
                    base.Commit();
                    containsData = Target.HasSelfData;
                    CreateAllDescendantLink(Node, Target);
                    Target.SubscribeExistence(dataSubscription, false, true);   // 过期的自身数据
                    Target.SubscribeChildExistence(childSubscription, true, true);  // 若对应数据发生变化 则需要重新加载目标的子数据
                }

                /// <summary>
                /// A delete of the target deletes Node's data. An update caches a clone as Node's
                /// old data if nothing is cached yet, refreshes containsData and publishes.
                /// Example: the target goes from children only to also having a value; the clone
                /// says no old value, so Node publishes Created.
                /// </summary>
                private void OnTargetExistenceChanged(DataExistence exist)
                {
                    if (exist == DataExistence.Created)
                        return;     // 不会走到

                    if (exist == DataExistence.Deleted)
                    {
                        Node.DeleteData(false, IsAncesor);
                    }
                    else
                    {
                        if (!CachedNodeData.ContainsKey(Node))
                        {
                            CachedNodeData[Node] = Clone();
                        }
                        containsData = Target.HasSelfData;
                        Node.TryPublishData();
                    }
                }

                /// <summary>
                /// A new target child gives Node child data. When the last target child goes,
                /// Node's flag clears only if none of Node's own children still hold data. The
                /// event is then forwarded to Node's child subscribers.
                /// </summary>
                private void OnTargetChildExistenceChanged(string key, bool exist)
                {
                    if (exist)
                    {
                        if (!Node.hasChildData)
                            Node.SetNodeChildData(true);
                    }
                    else if (!Target.hasChildData && Node.hasChildData)
                    {
                        var has_child = false;
                        foreach (var pair in Node)
                        {
                            if (pair.Value.HasData)
                            {
                                has_child = true;
                                break;
                            }
                        }
                        if (!has_child)
                            Node.SetNodeChildData(false);
                    }

                    if (Node.HasSubscribe(SubscribeType.Children))
                        Node.childExistenceSubscriber.Publish(key, exist);
                }

                /// <summary>
                /// A watched target descendant appeared, so links are tried again from the top of
                /// this link.
                /// </summary>
                private void OnTargetDescendantExistenceChanged(DataExistence exist)
                {
                    if (exist == DataExistence.Created)
                        TryCreateDescendantLink(Node, Target);
                }

                /// <summary>
                /// Links `node` to `target` when node has no data, target has data and node has its
                /// own subscription. Otherwise it recurses into children present under both. It
                /// returns whether any link was made. Keys are copied because linking can add or
                /// remove children.
                /// </summary>
                private bool TryCreateDescendantLink(TreeNode node, TreeNode target)
                {
                    if (node.data == null && target.HasData && node.HasSubscribe(SubscribeType.Self))
                    {
                        var c = node.SetLinkInternal(target);
                        c.isIndependent = false;
                        return true;
                    }

                    var result = false;
                    var keys = ListPool<string>.Request();
                    try
                    {
                        foreach (var pair in node)
                            keys.Add(pair.Key);
                        foreach (var key in keys)
                        {
                            var cn = node.QueryNode(key, false);
                            var ct = target.QueryNode(key, false);
                            if (ct != null && cn != null && TryCreateDescendantLink(cn, ct))
                                result = true;
                        }
                    }
                    finally
                    {
                        keys.Clear();
                        ListPool<string>.Release(keys);
                    }
                    return result;
                }

                /// <summary>
                /// Removes the descendant-watching delegate from every node below target. A node
                /// that was never subscribed just yields NotExist or NoSubscriber from
                /// UnsubscribeExistence, with no other effect.
                /// </summary>
                private void UnsubscribeAllDescendantLink(TreeNode target)
                {
                    var queue = IteratingNodePool.Request();
                    target.EnqueueAllDescendantNodes(queue);
                    while (queue.Count > 0)
                    {
                        var t = queue.Dequeue();
                        UnsubscribeAllDescendantLink(t);
                        t.UnsubscribeExistence(descendantSubscription);
                    }
                    IteratingNodePool.Release(queue);
                }

                /// <summary>
                /// For each subscribed descendant of node, a mirror under target that has data is
                /// linked at once as a dependent link. A mirror without data is watched with
                /// priority, so the link is made when it appears.
                /// </summary>
                private void CreateAllDescendantLink(TreeNode node, TreeNode target)
                {
                    var queue = IteratingNodePool.Request();
                    node.EnqueueAllDescendantNodes(queue);

                    while (queue.Count > 0)
                    {
                        var d = queue.Dequeue();

                        if (!d.HasSubscribe(SubscribeType.Self))
                            continue;
                        var t = GetTargetDescendantNode(d, node, target);
                        if (d.IsLinkTo(t))
                            continue;

                        if (t.HasData)
                        {
                            var l = d.SetLinkInternal(t);
                            l.isIndependent = false;
                        }
                        else
                        {
                            t.SubscribeExistence(descendantSubscription, false, true);      // 过期的自身数据
                        }
                    }

                    IteratingNodePool.Release(queue);
                }

                /// <summary>
                /// Maps a descendant of `ancestor` to the node at the same relative path under
                /// `targetAncestor`, creating nodes along the way. Example: node a.b.c with
                /// ancestor a and target x gives x.b.c.
                /// </summary>
                private TreeNode GetTargetDescendantNode(TreeNode node, TreeNode ancestor, TreeNode targetAncestor)
                {
                    var child = node;
                    // Precondition: node must be a strict descendant of ancestor. Otherwise the
                    // walk runs past the root and dereferences null.
                    while (child.parent != ancestor)
                    {
                        child = child.parent;
                    }
                    var tc = targetAncestor.QueryNode(child.name, true);
                    if (child == node)
                        return tc;

                    return GetTargetDescendantNode(node, child, tc);
                }
            }

            /// <summary>
            /// Same swap-on-Register scheme as TreeNodePool; each new pool preallocates 4096 links.
            /// </summary>
            public class LinkDataPool
            {
                private static Lazy<IObjectPool<LinkData>> lazyInstance = new Lazy<IObjectPool<LinkData>>(CreateSingleton);
                public static void Register<T>() where T : LinkData, new()
                {
                    lazyInstance = new Lazy<IObjectPool<LinkData>>(CreateSingleton<T>);
                }

                static IObjectPool<LinkData> CreateSingleton<T>() where T : LinkData, new()
                {
                    var pool = new AutoAllocatePool<T, LinkData>();
                    pool.PreAllocate(4096);
                    return pool;
                }

                public static IObjectPool<LinkData> Instance => lazyInstance.Value;

                static IObjectPool<LinkData> CreateSingleton()
                {
                    var pool = new AutoAllocatePool<LinkData>();
                    pool.PreAllocate(4096);
                    return pool;
                }
            }

            /// <summary>
            /// Pool of ListData objects, preallocating 4096.
            /// </summary>
            public class ListDataPool
            {
                private static Lazy<IObjectPool<ListData>> lazyInstance = new Lazy<IObjectPool<ListData>>(CreateSingleton);

                public static IObjectPool<ListData> Instance => lazyInstance.Value;

                static IObjectPool<ListData> CreateSingleton()
                {
                    var pool = new AutoAllocatePool<ListData>();
                    pool.PreAllocate(4096);
                    return pool;
                }
            }

            /// <summary>
            /// Shows Target's children that hold data as numbered entries "0".."n-1" under Node,
            /// each a link, plus a "Count" value. A hidden "__list_update" int counter under Target
            /// drives rebuilds: every change of the counter rebuilds the list.
            /// </summary>
            public class ListData : NodeData
            {
                private Action<string, bool> childSubscription;
                private Action<int, bool> targetUpdateSubscription;
                /// <summary>
                /// Optional filter and order. Null keeps every child with data, in dictionary
                /// enumeration order.
                /// </summary>
                private IListFactory factory = null;

                public ListData()
                {
                    childSubscription = OnTargetChildExistenceChanged;
                    targetUpdateSubscription = OnTargetUpdated;
                }

                public TreeNode Target { get; set; }

                //================ Abstract ================
                public override bool IsIndependent => false;
                public override bool ContainsData => false;
                public override bool ContainsChildData => true;

                public override NodeData Clone()
                {
                    var p = ListDataPool.Instance.Request();
                    p.Node = Node;
                    p.Target = Target;
                    return p;
                }

                public override bool CompareData(NodeData other)
                {
                    if (!(other is ListData list))
                        return false;
                    return list.Node == Node && list.Target == Target;
                }

                public override void Retain()
                {
                    base.Retain();
                    factory = null;
                    ListDataPool.Instance.Release(this);
                }

                public override bool TryGet<T>(out T value)
                {
                    value = default;
                    return false;
                }

                /// <summary>
                /// Deletes the entry links, or clears the flag when there are none, then stops
                /// listening. The counter under Target is deleted when nothing else subscribes to
                /// it. The counter must exist, as Commit creates it.
                /// </summary>
                public override void Stash()
                {
                    if (Node.Count > 0)
                    {
                        var queue = IteratingNodePool.Request();
                        Node.EnqueueAllDescendantNodes(queue);

                        while (queue.Count > 0)
                        {
                            var d = queue.Dequeue();
                            if (d.data is LinkData)
                                d.DeleteData(false, false);
                        }

                        IteratingNodePool.Release(queue);
                    }
                    else
                    {
                        Node.hasChildData = false;
                    }

                    Target.UnsubscribeChildExistence(childSubscription);
                    var update = Target.QueryNode("__list_update", false);
                    update.Unsubscribe(targetUpdateSubscription);
                    if (!update.HasSubscribe(SubscribeType.Any))
                        update.DeleteData();
                    base.Stash();
                }

                /// <summary>
                /// Creates the counter at 0 if missing, or else rebuilds at once from its value,
                /// then subscribes without an initial callback. When SetList has deferred
                /// publishing on, the new counter's Created is flushed after that subscription
                /// exists, and that builds the list.
                /// </summary>
                public override void Commit()
                {
                    base.Commit();
                    Target.SubscribeChildExistence(childSubscription, false, true);    // 目标子数据增加时
                    var update = Target.QueryNode("__list_update", true);
                    if (!update.GetData<int>(out var value))
                        update.SetData(0);
                    else
                    {
                        targetUpdateSubscription(value, true);
                    }
                    update.Subscribe<int>(targetUpdateSubscription, false);
                }

                /// <summary>
                /// Bumping the counter makes the counter subscription, and so this list, rebuild.
                /// Before Commit the counter may not exist, so nothing is done.
                /// </summary>
                public void Refresh()
                {
                    if (!committed)
                        return;
                    var target = Target.QueryNode("__list_update", false);
                    target.GetData<int>(out var value);
                    target.SetData(value + 1);
                }

                /// <summary>
                /// Assigning a factory rebuilds through Refresh, but only once the list is
                /// committed.
                /// </summary>
                public void SetFactory(IListFactory factory)
                {
                    this.factory = factory;
                    Refresh();
                }

                private void OnTargetChildExistenceChanged(string key, bool exist)
                {
                    // The counter is itself a child of Target; without this check, bumping it
                    // would request another rebuild.
                    if (key == "__list_update")
                        return;

                    Refresh();
                }

                /// <summary>
                /// Scratch list shared by all lists. It is filled and consumed within one
                /// RecreateList call.
                /// </summary>
                static List<string> TempList = new List<string>();
                /// <summary>
                /// Collects keys of Target children with data, apart from the counter, that pass
                /// PreFilter. The factory's Filter then keeps the matching ones and its Compare
                /// orders them. Entry i links to the i-th key and Count is set to the total.
                /// Example: children a, b, c with b empty and no factory gives 0-&gt;a, 1-&gt;c and
                /// Count 2.
                /// </summary>
                private int RecreateList()
                {
                    var index = 0;
                    TempList.Clear();
                    if (factory != null)
                        factory.Begin();
                    foreach (var child in Target)
                    {
                        if (!child.Value.HasData)
                            continue;
                        if (child.Key == "__list_update")
                            continue;
                        if (factory != null && !factory.PreFilter(child.Key))
                            continue;
                        TempList.Add(child.Key);
                    }
                    if (factory != null)
                    {
                        for (var i = 0; i < TempList.Count; i++)
                        {
                            if (factory.Filter(TempList[i]))
                                continue;
                            // Decrementing i after RemoveAt re-checks the element that moved into
                            // slot i.
                            TempList.RemoveAt(i--);
                        }
                        TempList.Sort(factory);
                    }
                    foreach (var key in TempList)
                    {
                        var name = Singleton<DBase>.Instance.IndexPathName(index++);
                        var sn = Node.QueryNode(name, true);
                        // Entries use IsAncesor false, so a deleted target removes only that entry
                        // without shifting its siblings.
                        sn.SetLink(Target.QueryNode(key, false), false);
                    }
                    // "Count" was already created by OnTargetUpdated, so this lookup without
                    // auto-create finds it.
                    Node.QueryNode("Count", false).SetData(index);

                    if (factory != null)
                        factory.End();
                    return index;
                }

                /// <summary>
                /// Reads the previous Count, then rebuilds inside deferred publishing or sets Count
                /// to 0 when the counter is gone. Entries past the new length are deleted without
                /// shifting. Example: old Count 5 and new 3 deletes "3" and "4".
                /// </summary>
                private void OnTargetUpdated(int value, bool exist)
                {
                    Node.QueryNode("Count", true).GetData<int>(out var old);

                    var index = 0;
                    if (exist)
                    {
                        var defer = DeferredPublish;
                        if (!defer)
                            EnableDeferredPublish(true);

                        index = RecreateList();

                        if (!defer)
                            EnableDeferredPublish(false);
                    }
                    else
                    {
                        Node.QueryNode("Count", false).SetData<int>(index);
                    }

                    for (; index < old; index++)
                    {
                        var name = Singleton<DBase>.Instance.IndexPathName(index);
                        var sn = Node.QueryNode(name, false);
                        sn?.DeleteData(true, false);
                    }
                }
            }

            /// <summary>
            /// Hook for supplying the pool of NodeData&lt;T&gt; per value type.
            /// </summary>
            public interface INodeDataPoolCreator
            {
                Lazy<IObjectPool<NodeData<T>>> CreatePoolInstance<T>();
            }

            /// <summary>
            /// Read once per T, when NodeDataPool&lt;T&gt; is first initialized. Setting it later
            /// has no effect on types already pooled.
            /// </summary>
            public static INodeDataPoolCreator NodeDataPoolCreator = null;

            class NodeDataPool<T>
            {
                private static Lazy<IObjectPool<NodeData<T>>> lazyInstance =
                    (NodeDataPoolCreator != null) ? NodeDataPoolCreator.CreatePoolInstance<T>()
                    : new Lazy<IObjectPool<NodeData<T>>>(CreateSingleton);

                public static IObjectPool<NodeData<T>> Instance => lazyInstance.Value;

                static IObjectPool<NodeData<T>> CreateSingleton()
                {
                    var pool = new AutoAllocatePool<NodeData<T>>();
                    pool.PreAllocate(1024);
                    return pool;
                }
            }

            private static AutoAllocatePool<TreeNode> POOL = new AutoAllocatePool<TreeNode>();
            /// <summary>
            /// Pooled queues for descendant walks, so recursive walks do not share one queue.
            /// </summary>
            private static AutoAllocatePool<Queue<TreeNode>> IteratingNodePool = new AutoAllocatePool<Queue<TreeNode>>();

            /// <summary>
            /// True while changes are only cached. Publishing then happens when
            /// EnableDeferredPublish(false) flushes.
            /// </summary>
            static bool DeferredPublish = false;
            /// <summary>
            /// Scratch list of nodes to publish in one flush pass.
            /// </summary>
            static List<TreeNode> PublishingNode = new List<TreeNode>();
            /// <summary>
            /// Scratch list of cache keys to drop, kept apart because a dictionary cannot be
            /// changed while it is enumerated.
            /// </summary>
            static List<TreeNode> InvalidCachedNode = new List<TreeNode>();
            /// <summary>
            /// Node to the data it held before its first unpublished change, with null meaning
            /// none. An entry marks a pending data publish and keeps the old data alive until
            /// published.
            /// </summary>
            static Dictionary<TreeNode, NodeData> CachedNodeData = new Dictionary<TreeNode, NodeData>();
            /// <summary>
            /// Node to its child-data flag from before its first unpublished change. An entry marks
            /// a pending child-data publish.
            /// </summary>
            static Dictionary<TreeNode, bool> CachedNodeHasChildData = new Dictionary<TreeNode, bool>();

            public TreeNode()
            { }

            /// <summary>
            /// Every node, including the root built by DBase, comes from the current node pool.
            /// </summary>
            public static TreeNode Obtain()
            {
                return TreeNodePool.Instance.Request();
            }

            public void DebugPrintData(IteratePath path)
            {
                if (data != null)
                    data.DebugPrint(path);
            }

            /// <summary>
            /// Depth-first walk. The callback fires for this node only when the path is unlocked
            /// and no trace was passed, and children are skipped once the path is full. Keys
            /// already covered through a trace are skipped. This node's data, such as a link, is
            /// walked last with a trace starting here.
            /// </summary>
            public virtual void IterateAll(IteratePath path, Action<TreeNode, IteratePath> callback, IterateTrace trace = null)
            {
                if (!path.IsLock && trace == null)
                    callback(this, path);

                if (path.IsFull)
                    return;

                foreach (var pair in this)
                {
                    var key = pair.Key;
                    if (trace != null && trace.HasBeenIterated(key, pair.Value))
                        continue;

                    if (path.CanAppend)
                        path.Append(key);
                    else if (!path.Unlock(key))       // 与父节点 相同的文件避免重复遍历
                        continue;

                    if (trace != null)
                        pair.Value.IterateAll(path, callback, trace.TraceChild(key));
                    else
                        pair.Value.IterateAll(path, callback, null);

                    if (path.CanRemove)
                        path.Remove();
                    else
                        path.Lock(key);
                }

                if (data != null)
                {
                    data.IterateAll(
                        new IterateTrace { Node = this, From = null },
                        path, callback
                    );
                }
            }

            /// <summary>
            /// No-op when the target has no data or is already the link target. The install runs
            /// inside deferred publishing unless that is already on, so every change it causes is
            /// published together when it ends.
            /// </summary>
            public void SetLink(TreeNode target, bool IsAncesor = true)
            {
                if (!target.HasData)
                    return;
                if (data is LinkData l && l.Target == target)
                    return;

                var old_defer = DeferredPublish;
                if (!old_defer)
                    EnableDeferredPublish(true);

                SetLinkInternal(target, IsAncesor);

                if (!old_defer)
                    EnableDeferredPublish(false);
            }

            /// <summary>
            /// 返回节点是否链接到对应的目标节点
            /// </summary>
            /// <param name="target"></param>
            /// <returns></returns>
            public bool IsLinkTo(TreeNode target)
            {
                if (data == null)
                    return false;
                if (!(data is LinkData l))
                    return false;
                if (l.Target != target)
                    return false;
                return true;
            }

            /// <summary>
            /// 判定目标节点是否是该节点的祖孙节点
            /// </summary>
            /// <param name="target"></param>
            /// <returns></returns>
            public bool IsCycleTarget(TreeNode target)
            {
                // Follows links from target; true once a step lands on this node or one of its
                // ancestors, meaning the link would lead back into this node's own path.
                var tn = target;
                while (!IsAncestor(tn))
                {
                    if (!(tn.data is LinkData l))
                        return false;
                    tn = l.Target;
                }
                return true;
            }

            /// <summary>
            /// Installs a new link even when other data is present. Null with a warning means the
            /// same target was already linked.
            /// </summary>
            protected LinkData SetLinkInternal(TreeNode target, bool ancesor = false)
            {
                if (data is LinkData l)
                {
                    if (l.Target == target)
                    {
                        Log.Warning("DBase", "Set link failed, {0} -> {1} has been exist.", ToString(), target.ToString());
                        return null;
                    }
                }

                l = LinkDataPool.Instance.Request();
                l.Node = this;
                l.Target = target;
                l.IsAncesor = ancesor;
                SetNodeData(l);

                return l;
            }

            /// <summary>
            /// Relinking the same target only swaps the factory, which rebuilds. Any other target
            /// installs a new list under deferred publishing.
            /// </summary>
            public void SetList(TreeNode target, IListFactory factory = null)
            {
                if (data is ListData l && l.Target == target)
                {
                    l.SetFactory(factory);
                    return;
                }

                var old_defer = DeferredPublish;
                if (!old_defer)
                    EnableDeferredPublish(true);

                SetListInternal(target, factory);

                if (!old_defer)
                    EnableDeferredPublish(false);
            }

            /// <summary>
            /// RefreshList and SetListFactory do nothing unless this node holds a list.
            /// </summary>
            public void RefreshList()
            {
                if (!(data is ListData l))
                    return;
                l.Refresh();
            }

            public void SetListFactory(IListFactory factory)
            {
                if (!(data is ListData l))
                    return;
                l.SetFactory(factory);
            }

            /// <summary>
            /// The factory is set before SetNodeData, so its own Refresh is skipped until Commit
            /// has created the counter.
            /// </summary>
            protected void SetListInternal(TreeNode target, IListFactory factory = null)
            {
                if (data is ListData l)
                {
                    if (l.Target == target)
                    {
                        Log.Warning("DBase", "Set list failed, {0} -> {1} has been exist.", ToString(), target.ToString());
                        return;
                    }
                }

                l = ListDataPool.Instance.Request();
                l.Node = this;
                l.Target = target;
                l.SetFactory(factory);
                SetNodeData(l);
            }

            // 包括自身是否有订阅
            public bool HasSubscribe(SubscribeType type = SubscribeType.Any)
            {
                // Hierarchy alone has no Self bits, so HasSubscribe(SubscribeType.Hierarchy) is
                // always false. Children are checked with the same flags.
                if ((type & SubscribeType.Self) == 0)
                    return false; // 不考虑自身的订阅 直接返回

                if ((type & SubscribeType.Existence) != 0
                    && this.existenceSubscriber != null
                    && !this.existenceSubscriber.IsEmpty
                )
                    return true;
                if ((type & SubscribeType.Children) != 0
                    && this.childExistenceSubscriber != null
                    && !this.childExistenceSubscriber.IsEmpty
                )
                    return true;
                if ((type & SubscribeType.Data) != 0
                    && this.dataSubscriber != null
                    && !this.dataSubscriber.IsEmpty
                )
                    return true;

                if ((type & SubscribeType.Hierarchy) == 0)
                    return false;

                foreach (var pair in this)
                {
                    if (pair.Value.HasSubscribe(type))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Existence callbacks in two sets: callbacks0, filled by Insert and used by link and
            /// list internals, runs before callbacks, filled by Add. A delegate is held in at most
            /// one set.
            /// </summary>
            private class SubscriberExistence
            {
                public static SubscriberExistence Obtain()
                {
                    return POOL.Request();
                }

                public SubscriberExistence()
                {
                    callbacks0 = new HashSet<Action<DataExistence>>();
                    callbacks = new HashSet<Action<DataExistence>>();
                }

                public void Retain()
                {
                    callbacks0.Clear();
                    callbacks.Clear();
                    POOL.Release(this);
                }

                private static AutoAllocatePool<SubscriberExistence> POOL = new AutoAllocatePool<SubscriberExistence>();

                public bool IsEmpty => callbacks0.Count <= 0 && callbacks.Count <= 0;

                private HashSet<Action<DataExistence>> callbacks0 { get; set; }
                private HashSet<Action<DataExistence>> callbacks { get; set; }

                private static AutoAllocatePool<Queue<Action<DataExistence>>> PublishingQueuePool
                    = new AutoAllocatePool<Queue<Action<DataExistence>>>();
                /// <summary>
                /// Callbacks are copied into a queue first, so they can subscribe or unsubscribe
                /// during publishing. Ones added now are not called this time; removed ones already
                /// queued still are.
                /// </summary>
                public void Publish(DataExistence exist)
                {
                    var queue = PublishingQueuePool.Request();
                    try
                    {
                        foreach (var callback in callbacks0)
                            queue.Enqueue(callback);
                        foreach (var callback in callbacks)
                            queue.Enqueue(callback);
                        while (queue.Count > 0)
                            queue.Dequeue()(exist);
                    }
                    finally
                    {
                        PublishingQueuePool.Release(queue);
                    }
                }

                /// <summary>
                /// Remembers the last reported state, so PublishExistence(true) reports Created
                /// after absence and Updated after presence. Nothing is sent while no callback is
                /// registered.
                /// </summary>
                bool exist = false;
                public void PublishExistence(bool exist)
                {
                    if (IsEmpty)
                        return;
                    Publish(exist ? (this.exist ? DataExistence.Updated : DataExistence.Created) : DataExistence.Deleted);
                    this.exist = exist;
                }

                public bool Add(Action<DataExistence> callback)
                {
                    if (callbacks0.Contains(callback))  // callback0 包含的等级大于callback
                        return false;
                    return callbacks.Add(callback);
                }

                public bool Insert(Action<DataExistence> callback)
                {
                    if (callbacks.Contains(callback))   // callback 包含的优先级大于callback0
                        return false;
                    return callbacks0.Add(callback);
                }

                public bool Remove(Action<DataExistence> callback)
                {
                    return callbacks.Remove(callback) || callbacks0.Remove(callback);
                }
            }

            /// <summary>
            /// Same two-tier, queue-snapshot scheme as SubscriberExistence, for child key events.
            /// </summary>
            private class SubscriberChildExistence
            {
                public static SubscriberChildExistence Obtain()
                {
                    return POOL.Request();
                }

                public SubscriberChildExistence()
                {
                    callbacks0 = new HashSet<Action<string, bool>>();
                    callbacks = new HashSet<Action<string, bool>>();
                }

                public void Retain()
                {
                    callbacks0.Clear();
                    callbacks.Clear();
                    POOL.Release(this);
                }

                private static AutoAllocatePool<SubscriberChildExistence> POOL = new AutoAllocatePool<SubscriberChildExistence>();

                public bool IsEmpty => callbacks0.Count <= 0 && callbacks.Count <= 0;

                private HashSet<Action<string, bool>> callbacks0 { get; set; }
                private HashSet<Action<string, bool>> callbacks { get; set; }

                private static AutoAllocatePool<Queue<Action<string, bool>>> PublishingQueuePool
                    = new AutoAllocatePool<Queue<Action<string, bool>>>();
                public void Publish(string key, bool exist)
                {
                    var queue = PublishingQueuePool.Request();
                    try
                    {
                        foreach (var callback in callbacks0)
                            queue.Enqueue(callback);
                        foreach (var callback in callbacks)
                            queue.Enqueue(callback);
                        while (queue.Count > 0)
                            queue.Dequeue()(key, exist);
                    }
                    finally
                    {
                        PublishingQueuePool.Release(queue);
                    }
                }

                public bool Add(Action<string, bool> callback)
                {
                    if (callbacks0.Contains(callback))
                        return false;
                    return callbacks.Add(callback);
                }

                public bool Insert(Action<string, bool> callback)
                {
                    if (callbacks.Contains(callback))
                        return false;
                    return callbacks0.Add(callback);
                }

                public bool Remove(Action<string, bool> callback)
                {
                    return callbacks.Remove(callback) || callbacks0.Remove(callback);
                }
            }

            /// <summary>
            /// `first` is computed before adding, so only the node's first own subscription
            /// notifies the nearest data holder at or above it. A link there can then create data
            /// for this node. The initial callback is always Created, and only once this node's
            /// creation has been published.
            /// </summary>
            public SubscribeResult SubscribeExistence(Action<DataExistence> onChange, bool initCallback, bool insert = false)
            {
                if (existenceSubscriber == null)
                    existenceSubscriber = SubscriberExistence.Obtain();

                var first = !HasSubscribe(SubscribeType.Self);

                if (insert)
                {
                    if (!existenceSubscriber.Insert(onChange))
                        return SubscribeResult.Duplicate;
                }
                else
                {
                    if (!existenceSubscriber.Add(onChange))
                        return SubscribeResult.Duplicate;
                }

                if (first)
                {
                    for (var node = this; node != null; node = node.parent)
                    {
                        if (node.data != null)
                        {
                            node.data.PostNodeFirstTimeSubscribe(this);
                            break;
                        }
                    }
                }

                if (initCallback && HasData && published)
                    onChange(DataExistence.Created);
                return SubscribeResult.Success;
            }

            /// <summary>
            /// Losing the last own subscription notifies the nearest data holder. A node left empty
            /// and unsubscribed is then removed from the tree.
            /// </summary>
            public SubscribeResult UnsubscribeExistence(Action<DataExistence> onChange)
            {
                if (existenceSubscriber == null)
                    return SubscribeResult.NoSubscriber;
                if (!existenceSubscriber.Remove(onChange))
                    return SubscribeResult.NotExist;

                if (!HasSubscribe(SubscribeType.Self))
                {
                    for (var node = this; node != null; node = node.parent)
                    {
                        if (node.data != null)
                        {
                            node.data.PostNodeLastTimeUnsubscribe(this);
                            break;
                        }
                    }
                }

                TryRetainEmptyLeaf();
                return SubscribeResult.Success;
            }

            /// <summary>
            /// A node holds one typed subscriber for all its data callbacks. A later subscribe with
            /// another T gets TypeMisMatch, even after every callback was removed, because the
            /// subscriber stays until Reset. Adding the first callback subscribes the subscriber to
            /// this node's existence, which also triggers the first-subscribe hook.
            /// </summary>
            public SubscribeResult Subscribe<T>(Action<T, bool> onChange, bool initCallback = true)
            {
                if (this.dataSubscriber == null)
                {
                    this.dataSubscriber = Subscriber<T>.Obtain();
                    (this.dataSubscriber as Subscriber<T>).Node = this;
                }

                if (!(this.dataSubscriber is Subscriber<T> subscriber))
                    return SubscribeResult.TypeMisMatch;
                if (!subscriber.Add(onChange))
                    return SubscribeResult.Duplicate;

                if (initCallback && GetData<T>(out var value) && published)
                    onChange(value, true);
                return SubscribeResult.Success;
            }

            /// <summary>
            /// A node without a subscriber, or whose subscriber has no callbacks, gives
            /// NoSubscriber. A removed callback may let the node be released.
            /// </summary>
            public SubscribeResult Unsubscribe<T>(Action<T, bool> onChange)
            {
                if (this.dataSubscriber == null || this.dataSubscriber.IsEmpty)
                    return SubscribeResult.NoSubscriber;
                if (!(this.dataSubscriber is Subscriber<T> subscriber))
                    return SubscribeResult.TypeMisMatch;
                if (!subscriber.Remove(onChange))
                    return SubscribeResult.NotExist;

                TryRetainEmptyLeaf();
                return SubscribeResult.Success;
            }

            /// <summary>
            /// With the initial callback, the subscriber first hears of each child with published
            /// data. Children shown only through this node's data, such as a link target's, follow.
            /// Keys are gathered first so callbacks can change the tree.
            /// </summary>
            public SubscribeResult SubscribeChildExistence(Action<string, bool> onChange, bool initCallback, bool insert = false)
            {
                if (childExistenceSubscriber == null)
                    childExistenceSubscriber = SubscriberChildExistence.Obtain();

                var first = !HasSubscribe(SubscribeType.Self);

                if (insert)
                {
                    if (!childExistenceSubscriber.Insert(onChange))
                        return SubscribeResult.Duplicate;
                }
                else
                {
                    if (!childExistenceSubscriber.Add(onChange))
                        return SubscribeResult.Duplicate;
                }

                if (first)
                {
                    for (var node = this; node != null; node = node.parent)
                    {
                        if (node.data != null)
                        {
                            node.data.PostNodeFirstTimeSubscribe(this);
                            break;
                        }
                    }
                }

                if (initCallback)
                {
                    var list = ListPool<string>.Request();
                    foreach (var pair in this)
                    {
                        if (!pair.Value.HasData)
                            continue;
                        if (!pair.Value.published)
                            continue;
                        list.Add(pair.Key);
                    }
                    foreach (var key in list)
                        onChange(key, true);

                    list.Clear();
                    ListPool<string>.Release(list);

                    if (data != null)
                        data.InvokeChildrenExistCallback(this, onChange);
                }

                return SubscribeResult.Success;
            }

            public SubscribeResult UnsubscribeChildExistence(Action<string, bool> onChange)
            {
                if (childExistenceSubscriber == null)
                    return SubscribeResult.NoSubscriber;
                if (!childExistenceSubscriber.Remove(onChange))
                    return SubscribeResult.NotExist;

                if (!HasSubscribe(SubscribeType.Self))
                {
                    for (var node = this; node != null; node = node.parent)
                    {
                        if (node.data != null)
                        {
                            node.data.PostNodeLastTimeUnsubscribe(this);
                            break;
                        }
                    }
                }

                TryRetainEmptyLeaf();
                return SubscribeResult.Success;
            }

            /// <summary>
            /// Derived flag kept up to date by TryUpdateHasChildDataTo. It is true while any child
            /// holds data or this node's data counts as child data. The root never sets it through
            /// that path, since it has no parent.
            /// </summary>
            protected bool hasChildData;

            public TreeNode parent { get; private set; }
            public string name { get; private set; }

            /// <summary>
            /// A node exists when it has a data object or descendants with data, so a node holding
            /// only children is present.
            /// </summary>
            public bool HasData => data != null || hasChildData;
            public bool HasSelfData => data != null && data.ContainsData;
            public bool HasChildData => hasChildData;
            /// <summary>
            /// True while a data change of this node is waiting to be published.
            /// </summary>
            public bool HasCachedData => CachedNodeData.ContainsKey(this);
            /// <summary>
            /// Root is 0 and each level adds 1. Reset also sets 0, so a pending node with depth 0
            /// or less is treated as gone.
            /// </summary>
            public int Depth { get; private set; }

            /// <summary>
            /// Set when Created is published and cleared after Deleted. Initial callbacks check it
            /// so subscribers never hear of data whose creation has not been published yet.
            /// </summary>
            protected bool published;
            protected NodeData data { get; private set; }

            private SubscriberExistence existenceSubscriber;
            private SubscriberChildExistence childExistenceSubscriber;
            private SubscriberData dataSubscriber;

            /// <summary>
            /// Returns subscribers, data and the whole subtree to their pools, children first
            /// through their own Reset. The node is then left detached, with no name and depth 0.
            /// </summary>
            public virtual void Reset()
            {
                if (dataSubscriber != null)
                    dataSubscriber.Retain();
                dataSubscriber = null;

                if (existenceSubscriber != null)
                    existenceSubscriber.Retain();
                existenceSubscriber = null;

                if (childExistenceSubscriber != null)
                    childExistenceSubscriber.Retain();
                childExistenceSubscriber = null;

                if (data != null)
                    data.Retain();
                data = null;

                foreach (var pair in this)
                    pair.Value.Retain();
                Clear();

                hasChildData = false;

                parent = null;
                name = null;

                Depth = 0;
            }

            private void Retain()
            {
                Reset();
                TreeNodePool.Instance.Release(this);
            }

            /// <summary>
            /// Names from below the root down to this node. Example: b under a under the root has
            /// depth 2 and gives [a, b]. The caller owns the returned array and must dispose it.
            /// </summary>
            public DisposableArray<string> FullPath()
            {
                var depth = Depth;
                var path = new DisposableArray<string>(depth);
                for (var node = this; node.parent != null; node = node.parent)
                {
                    path.Span[--depth] = node.name;
                }
                return path;
            }

            /// <summary>
            /// Dotted path without the root. Nodes at depth 0 or 1 return just their name, which is
            /// null for the root.
            /// </summary>
            public override string ToString()
            {
                if (Depth <= 1)
                    return name;

                var sb = new StringBuilder(name);
                for (var node = parent; node.parent != null; node = node.parent)
                {
                    sb.Insert(0, '.');
                    sb.Insert(0, node.name);
                }
                return sb.ToString();
            }

            /// <summary>
            /// A new child gets its parent, name and depth but no data, so creating it publishes
            /// nothing.
            /// </summary>
            public TreeNode QueryNode(string key, bool autoCreate = false)
            {
                if (!TryGetValue(key, out var child))
                {
                    if (!autoCreate)
                        return null;

                    child = Obtain();
                    child.parent = this;
                    child.name = key;
                    child.Depth = Depth + 1;
                    Add(key, child);
                }

                return child;
            }

            /// <summary>
            /// An empty path returns this node. The first missing key returns null, unless
            /// autoCreate builds the rest of the path.
            /// </summary>
            public TreeNode QueryNode(ReadOnlySpan<string> path, bool autoCreate = false)
            {
                var node = this;
                foreach (var key in path)
                {
                    node = node.QueryNode(key, autoCreate);
                    if (node == null)
                        break;
                }
                return node;
            }

            /// <summary>
            /// Each index is decoded by GetPathName. An index that decodes to null makes the
            /// dictionary lookup throw ArgumentNullException.
            /// </summary>
            public TreeNode QueryNode(DPath path, bool autoCreate = false)
            {
                var node = this;
                var it = path.GetEnumerator();
                while (it.MoveNext())
                {
                    var index = it.Current;
                    node = node.QueryNode(Singleton<DBase>.Instance.GetPathName(index), autoCreate);
                    if (node == null)
                        break;
                }
                return node;
            }

            public TreeNode EnsureNode(ReadOnlySpan<string> path)
            {
                return QueryNode(path, true);
            }

            public TreeNode EnsureNode(DPath path)
            {
                return QueryNode(path, true);
            }

            /// <summary>
            /// True when `node` is this node or one of its ancestors.
            /// </summary>
            public bool IsAncestor(TreeNode node)
            {
                var n = this;
                do
                {
                    if (n == node)
                        return true;
                    n = n.parent;
                } while (n != null);

                return false;
            }

            /// <summary>
            /// A node holding data lets that data resolve the rest of the path. Example: with a
            /// linked to x, reading a.b is answered from x.b. A node without data looks the key up
            /// among its own children.
            /// </summary>
            public bool GetData<T>(ReadOnlySpan<string> path, out T value)
            {
                if (path.Length > 0)
                {
                    if (data != null)
                        return data.TryGet(path, out value);

                    var key = path[0];
                    if (TryGetValue(key, out var child))
                        return child.GetData(path.Slice(1), out value);
                    value = default;
                    return false;
                }
                else
                {
                    return GetData(out value);
                }
            }

            public bool GetData<T>(out T value)
            {
                if (data == null)
                {
                    value = default;
                    return false;
                }
                return data.TryGet(out value);
            }

            /// <summary>
            /// Copies independent data from `from` onto `to`, recursing through from's children and
            /// creating them under `to`. It then deletes `to` children that hold no dependent data
            /// and have no matching child with data in `from`. Used to shift numbered entries.
            /// </summary>
            private void CloneNodeTreeData(TreeNode from, TreeNode to)
            {
                if (from.data != null && from.data.IsIndependent)
                {
                    var data = from.data.Clone();
                    if (data != null)
                    {
                        data.Node = to;
                        to.SetNodeData(data);
                    }
                }

                foreach (var pair in from)
                {
                    CloneNodeTreeData(pair.Value, to.QueryNode(pair.Key, true));
                }

                var keys = ListPool<string>.Request();
                try
                {
                    foreach (var pair in to)
                        keys.Add(pair.Key);
                    foreach (var key in keys)
                    {
                        var to_child = to.QueryNode(key);
                        if (to_child != null && !(to_child.data != null && !to_child.data.IsIndependent))
                        {
                            var from_child = from.QueryNode(key);
                            if (from_child == null || !from_child.HasData)
                                to_child.DeleteData(true, false);
                        }
                    }
                }
                finally
                {
                    ListPool<string>.Release(keys);
                }
            }

            /// <summary>
            /// Opens a gap at this numbered entry by copying entries from the last one down to this
            /// one each `space` slots up. Going backwards means nothing is overwritten before it is
            /// copied. Example: Count 3, insert at "1": 2-&gt;3, 1-&gt;2, clear 1, Count 4. Returns
            /// false unless the name is a number and the parent has an int Count.
            /// </summary>
            public bool InsertIndexSpace(int space = 1)
            {
                if (!int.TryParse(name, out var index_cnt))
                    return false;

                var parent_node = parent;
                if (!parent_node.TryGetValue("Count", out var sn_count))
                    return false;
                if (!sn_count.GetData<int>(out var count))
                    return false;
                for (var i = count - 1; i >= index_cnt; i--)
                {
                    var from_path = Singleton<DBase>.Instance.IndexPathName(i);
                    var to_path = Singleton<DBase>.Instance.IndexPathName(i + space);

                    var from_node = parent_node.QueryNode(from_path, false);
                    var to_node = parent_node.QueryNode(to_path, true);

                    CloneNodeTreeData(from_node, to_node);
                }

                DeleteData(true, false);
                sn_count.SetData<int>(count + space);
                return true;
            }

            /// <summary>
            /// Deletes this node's data and, when includeChildren is set, its descendants' data.
            /// parse_array applies to a numbered entry whose parent has an int Count: following
            /// consecutive entries are shifted down one, the last moved entry is deleted and Count
            /// lowered. Example: Count 3, delete "1" copies "2" onto "1", deletes "2" and sets
            /// Count 2.
            /// </summary>
            public void DeleteData(bool includeChildren = true, bool parse_array = true)
            {
                var d = this;

                if (HasData)
                {
                    if (parse_array
                        && int.TryParse(name, out var cur_index)
                        && parent != null
                        && parent.ContainsKey("Count")
                    )
                    {
                        var sn_count = parent["Count"];
                        if (sn_count.GetData<int>(out int count))
                        {
                            var parent_index = cur_index;
                            while (true)
                            {
                                cur_index++;
                                var name = Singleton<DBase>.Instance.IndexPathName(cur_index);
                                if (!parent.TryGetValue(name, out var cn))
                                    break;
                                if (!cn.HasData)
                                    break;
                                // The shift stops at a missing entry, an entry without data, or
                                // one whose data has neither a value nor child data.
                                if (cn.data != null && !cn.data.ContainsData && !cn.data.ContainsChildData)
                                    break;
                                parent_index = cur_index;
                                CloneNodeTreeData(cn, d);
                                d = cn;
                            }
                            if (parent_index < count)
                                sn_count.SetData<int>(parent_index);
                        }
                    }
                }

                // When descendants were deleted, their own deletions already update this node's
                // child flag. Only a node without descendants updates it here.
                var is_not_end = false;
                if (includeChildren && d.HasChildData)
                {
                    var queue = IteratingNodePool.Request();
                    d.EnqueueAllDescendantNodes(queue);
                    if (queue.Count > 0)
                        is_not_end = true;
                    while (queue.Count > 0)
                    {
                        var node = queue.Dequeue();
                        // Descendants come out deepest first and are deleted one by one without
                        // shifting.
                        node.DeleteData(false, false);
                    }
                    IteratingNodePool.Release(queue);
                }

                if (!is_not_end)
                    d.TryUpdateHasChildDataTo(false);
                d.SetNodeData(null);
            }

            /// <summary>
            /// Writing an equal value of the same type changes and publishes nothing. A value of
            /// another type replaces the data object.
            /// </summary>
            public void SetData<T>(T data)
            {
                if (this.data is NodeData<T> d)
                {
                    if (Equals(d.Value, data))
                        return;
                }

                d = NodeDataPool<T>.Instance.Request();
                d.Node = this;
                d.Value = data;
                SetNodeData(d);
            }

            /// <summary>
            /// Post-order: each node is queued after all its own descendants, so dequeuing reaches
            /// deeper nodes of a branch first.
            /// </summary>
            private void EnqueueAllDescendantNodes(Queue<TreeNode> queue)
            {
                foreach (var pair in this)
                {
                    var n = pair.Value;
                    n.EnqueueAllDescendantNodes(queue);
                    queue.Enqueue(n);
                }
            }

            /// <summary>
            /// Moves the child flag and propagates it to ancestors, the parent before this node
            /// publishes. Clearing stops while any child still has data or this node's data counts
            /// as child data. The root, without a parent, is never changed.
            /// </summary>
            private void TryUpdateHasChildDataTo(bool has_or_hasnt)
            {
                if (parent == null)
                    return;
                if (has_or_hasnt)
                {
                    if (hasChildData)
                        return;
                    SetNodeChildDataWithoutPublish(true);
                    parent.TryUpdateHasChildDataTo(true);
                    TryPublishChildData();
                }
                else
                {
                    if (!hasChildData)
                        return;
                    foreach (var pair in this)
                    {
                        if (pair.Value.HasData)
                            return;
                    }
                    if (data != null && data.ContainsChildData)
                        return;
                    SetNodeChildDataWithoutPublish(false);
                    parent.TryUpdateHasChildDataTo(false);
                    TryPublishChildData();
                }
            }

            /// <summary>
            /// Records the flag value from before the first change only, so PublishChildData
            /// compares against the value from before the batch.
            /// </summary>
            protected virtual void SetNodeChildDataWithoutPublish(bool has)
            {
                if (!CachedNodeHasChildData.ContainsKey(this))
                    CachedNodeHasChildData[this] = hasChildData;
                hasChildData = has;
            }

            private void SetNodeChildData(bool has)
            {
                SetNodeChildDataWithoutPublish(has);
                TryPublishChildData();
            }

            /// <summary>
            /// First change in a batch: the current data, possibly null, is stashed and cached as
            /// the old value. Later change: the current data is dropped, and a new value equal to
            /// the cached one cancels the pending change. Example: under deferral, 1 then 2 then 1
            /// publishes nothing. Flags are updated before Commit, then publishing is tried.
            /// </summary>
            protected virtual void SetNodeData(NodeData data)
            {
                if (this.data != null && this.data.CompareData(data))
                {
                    // The incoming object is returned to its pool, since the node keeps its
                    // current equal data.
                    data?.Retain();
                    return;
                }

                if (!CachedNodeData.TryGetValue(this, out var cd))
                {
                    if (this.data != null)
                        this.data.Stash();
                    CachedNodeData[this] = this.data;
                    cd = CachedNodeData[this];
                }
                else
                {
                    if (this.data != null)
                        this.data.Drop();

                    if ((cd == null && data == null) || (cd != null && cd.CompareData(data)))
                    {
                        CachedNodeData.Remove(this);
                        if (cd != null)
                            cd.Retain();
                    }
                }

                this.data = data;
                if (this.data == null)
                {
                    TryUpdateHasChildDataTo(false);
                }

                if (parent != null)
                {
                    if (this.data != null)
                        parent.TryUpdateHasChildDataTo(true);
                    else
                        parent.TryUpdateHasChildDataTo(false);
                }

                // Commit runs after the flags are final, so links and lists that subscribe now see
                // the node's current state.
                if (this.data != null)
                    this.data.Commit();

                TryPublishData();
            }

            /// <summary>
            /// published is set before the callbacks and cleared after them, so subscriptions made
            /// during a Created callback get their initial call. The parent's child subscribers
            /// hear only of creation and deletion, not updates.
            /// </summary>
            protected virtual void ExecuteDataPublish(DataExistence exist)
            {
                if (exist == DataExistence.Created)
                    published = true;
                if (exist != DataExistence.Updated
                    && parent != null
                    && parent.childExistenceSubscriber != null
                )
                {
                    parent.childExistenceSubscriber.Publish(name, exist != DataExistence.Deleted);
                }
                if (existenceSubscriber != null)
                {
                    existenceSubscriber.Publish(exist);
                }
                if (exist == DataExistence.Deleted)
                    published = false;
            }

            /// <summary>
            /// Drops every pending change without publishing or releasing the cached data.
            /// </summary>
            public static void ResetStatic()
            {
                DeferredPublish = false;
                PublishingNode.Clear();
                InvalidCachedNode.Clear();
                CachedNodeData.Clear();
                CachedNodeHasChildData.Clear();
            }

            /// <summary>
            /// A node with nothing held and nothing pending is released if it is an empty leaf.
            /// Otherwise a pending data change is published unless deferred.
            /// </summary>
            private void TryPublishData()
            {
                if (!HasData
                    && !CachedNodeData.ContainsKey(this)
                    && !CachedNodeHasChildData.ContainsKey(this)
                )
                {
                    TryRetainEmptyLeaf();
                    return;
                }

                if (!CachedNodeData.ContainsKey(this))
                    return;

                if (DeferredPublish)
                    return;

                PublishData();
            }

            /// <summary>
            /// Compares the old value with the current state. No old value: Created when a value
            /// now exists without child data, no publish when child data also exists, and Updated
            /// when there is only child data. Old value: Deleted when neither value nor children
            /// remain, no publish with children left, and Updated otherwise. The old data returns
            /// to its pool afterwards.
            /// </summary>
            private void PublishData()
            {
                var exist = DataExistence.Updated;
                var publish = true;
                var old_data0 = CachedNodeData[this];
                var old_data = old_data0 != null && old_data0.ContainsData;
                CachedNodeData.Remove(this);
                if (!old_data)
                {
                    if (!HasData)
                    {
                        publish = false;
                    }
                    else if (HasSelfData)
                    {
                        if (!hasChildData)
                            exist = DataExistence.Created;
                        else
                            publish = false;
                    }
                }
                else
                {
                    if (!HasSelfData)
                    {
                        if (!hasChildData)
                            exist = DataExistence.Deleted;
                        else
                            publish = false;
                    }
                }

                if (publish)
                    ExecuteDataPublish(exist);
                if (old_data0 != null)
                    old_data0.Retain();

                if (!HasData)
                    TryRetainEmptyLeaf();
            }

            /// <summary>
            /// oldSelf is the value state before any pending data change, read from the data cache
            /// while that entry is still there. Children appearing on a node without a prior value
            /// publish Created. Children vanishing from a node with no value now or before publish
            /// Deleted. Other cases are left to the data publish.
            /// </summary>
            private void PublishChildData()
            {
                var old_child_data = CachedNodeHasChildData[this];
                CachedNodeHasChildData.Remove(this);
                var oldSelf = CachedNodeData.TryGetValue(this, out var c) ? c != null && c.ContainsData : HasSelfData;

                if (!old_child_data)
                {
                    if (hasChildData && !oldSelf)
                    {
                        ExecuteDataPublish(DataExistence.Created);
                    }
                }
                else
                {
                    if (!hasChildData && !HasSelfData && !oldSelf)
                    {
                        ExecuteDataPublish(DataExistence.Deleted);
                    }
                }

                if (!HasData)
                    TryRetainEmptyLeaf();
            }

            /// <summary>
            /// Same gate as TryPublishData, for a pending child-flag change.
            /// </summary>
            private void TryPublishChildData()
            {
                if (!HasData
                    && !CachedNodeData.ContainsKey(this)
                    && !CachedNodeHasChildData.ContainsKey(this)
                )
                {
                    TryRetainEmptyLeaf();
                    return;
                }

                if (!CachedNodeHasChildData.ContainsKey(this))
                    return;

                if (DeferredPublish)
                    return;

                PublishChildData();
            }

            /// <summary>
            /// Turning deferral off flushes before clearing the flag. Changes made by callbacks
            /// during the flush are still cached and handled by the flush loop. Calls do not nest:
            /// any call with false flushes at once.
            /// </summary>
            public static void EnableDeferredPublish(bool enable)
            {
                if (DeferredPublish == enable)
                    return;

                if (enable)
                {
                    DeferredPublish = true;
                }
                else
                {
                    ProcessDeferredPublications();
                    DeferredPublish = false;
                }
            }

            /// <summary>
            /// Repeats passes until both caches are empty. A node whose depth fell to 0 during the
            /// pass, for example because it was reset, is dropped instead of published. Within a
            /// node, the child flag is published before the data, so PublishChildData can still
            /// read the cached old value.
            /// </summary>
            public static void ProcessDeferredPublications()
            {
                int deferred_count = 0;

                while ((deferred_count = PreparePublishingNodes()) > 0)
                {
                    for (var i = 0; i < deferred_count; i++)
                    {
                        var node = PublishingNode[i];
                        if (node.Depth <= 0)
                        {
                            CachedNodeHasChildData.Remove(node);
                            CachedNodeData.Remove(node);
                        }
                        else
                        {
                            if (CachedNodeHasChildData.ContainsKey(node))
                                node.PublishChildData();
                            if (CachedNodeData.ContainsKey(node))
                                node.PublishData();
                        }

                    }

                    PublishingNode.Clear();
                }
            }

            /// <summary>
            /// Lists each pending node once; a node with both kinds pending is taken from the child
            /// cache. Root and reset nodes are dropped from the caches. The list is then sorted
            /// into publish order.
            /// </summary>
            private static int PreparePublishingNodes()
            {
                var count = CachedNodeData.Count + CachedNodeHasChildData.Count;
                if (count <= 0)
                    return 0;

                PublishingNode.Capacity = Math.Max(PublishingNode.Capacity, count);

                foreach (var pair in CachedNodeHasChildData)
                {
                    var n = pair.Key;
                    if (n.Depth <= 0)
                        InvalidCachedNode.Add(n);
                    else
                        PublishingNode.Add(n);
                }
                foreach (var n in InvalidCachedNode)
                    CachedNodeHasChildData.Remove(n);
                InvalidCachedNode.Clear();

                foreach (var pair in CachedNodeData)
                {
                    var n = pair.Key;
                    if (n.Depth <= 0)
                        InvalidCachedNode.Add(n);
                    else if (!CachedNodeHasChildData.ContainsKey(n))
                        PublishingNode.Add(n);
                }
                foreach (var n in InvalidCachedNode)
                    CachedNodeData.Remove(n);
                InvalidCachedNode.Clear();

                PublishingNode.Sort(CompareNodeByDepth);
                return PublishingNode.Count;
            }

            /// <summary>
            /// A node linking to the other sorts after it, and "__" names sort after others.
            /// Otherwise deeper nodes come first; for depths 3 and 1 the result is 1 - 3 = -2, so
            /// the depth-3 node precedes.
            /// </summary>
            private static int CompareNodeByDepth(TreeNode x, TreeNode y)
            {
                if (x == y)
                    return 0;
                if (x.IsLinkTo(y))
                    return 1;
                if (y.IsLinkTo(x))
                    return -1;

                if (x.name.StartsWith("__"))
                {
                    if (!y.name.StartsWith("__"))
                        return 1;
                }
                else
                {
                    if (y.name.StartsWith("__"))
                        return -1;
                }

                return y.Depth - x.Depth;
            }

            /// <summary>
            /// Removes a node with no data, no pending change, no children and no own
            /// subscriptions, returns it to the pool and repeats on the parent. Example: after
            /// a.b.c is deleted with no subscribers, c, b and a go in turn. The root is never
            /// removed.
            /// </summary>
            private bool TryRetainEmptyLeaf()
            {
                if (HasData || HasCachedData)
                    return false;
                if (Count > 0)
                    return false;
                if (HasSubscribe(SubscribeType.Self))
                    return false;

                var p = parent;
                if (p == null)
                    return false;
                p.Remove(name);
                Retain();
                p.TryRetainEmptyLeaf();
                return true;
            }
        }

        /// <summary>
        /// Used by list rebuilds. Begin and End bracket each rebuild, PreFilter runs while keys are
        /// collected, Filter keeps keys for which it returns true, and Compare orders the result.
        /// </summary>
        public interface IListFactory : IComparer<string>
        {
            void Begin();
            bool PreFilter(string key);
            bool Filter(string key);
            void End();
        }

        /// <summary>
        /// Path over a shared buffer with an optional locked prefix. SetLock marks the current
        /// segments as the prefix, and UnlockIndex counts how many a walk has matched. Example:
        /// prefix [a, b]: the walk can only enter a, then b, and callbacks start at a.b.
        /// </summary>
        public struct IteratePath
        {
            private string[] Array;
            private int Length;
            private int Capacity;

            private int LockIndex;
            private int UnlockIndex;

            public int Depth => Length;
            public bool IsEmpty => Length <= 0;
            /// <summary>
            /// Capacity bounds traversal depth; IterateAll stops descending once it is reached.
            /// </summary>
            public bool IsFull => Capacity <= Length;

            public bool IsLock => LockIndex > UnlockIndex;
            public bool CanAppend => !IsLock && !IsFull;
            /// <summary>
            /// Segments inside the matched prefix cannot be removed; Lock steps back over them
            /// instead.
            /// </summary>
            public bool CanRemove => !IsLock && !IsEmpty && Length > UnlockIndex;

            public ReadOnlySpan<string> Span => new ReadOnlySpan<string>(Array, 0, Length);

            public IteratePath(string[] array, int len, int capacity)
            {
                Array = array;
                Length = len;
                Capacity = capacity;

                LockIndex = 0;
                UnlockIndex = 0;
            }

            public void Append(string path)
            {
                // No bounds check: callers must test CanAppend first, or the buffer index goes out
                // of range.
                Array[Length++] = path;
            }

            public void Remove()
            {
                Length--;
            }

            public void SetLock()
            {
                LockIndex = Length;
            }

            /// <summary>
            /// Matches the next prefix segment while the path is locked. Returns false when
            /// appending is possible or the key differs.
            /// </summary>
            public bool Unlock(string key)
            {
                if (CanAppend)
                    return false;
                if (Array[UnlockIndex] == key)
                {
                    UnlockIndex++;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Undoes Unlock while walking back out of a prefix segment, if the key matches the
            /// last matched segment.
            /// </summary>
            public bool Lock(string key)
            {
                if (CanRemove)
                    return false;
                if (UnlockIndex <= 0)
                    return false;
                if (Array[UnlockIndex - 1] == key)
                {
                    UnlockIndex--;
                    return true;
                }
                return false;
            }

            public string JoinToString(string str)
            {
                return string.Join(str, Array, 0, Length);
            }

            public override string ToString()
            {
                return string.Join(".", Array, 0, Length);
            }
        }

        /// <summary>
        /// Untyped handle, so a node can keep one data subscriber for any value type.
        /// </summary>
        public abstract class SubscriberData
        {
            public abstract bool IsEmpty { get; }
            public abstract void Retain();
            public abstract void PublishNoExist();
        }

        /// <summary>
        /// Turns existence events into typed value callbacks. While it has at least one callback,
        /// it watches its node's existence with a normal-priority delegate, so link and list
        /// internals run first. A Deleted event, or a value of another type, reaches callbacks as
        /// default with false.
        /// </summary>
        private class Subscriber<T> : SubscriberData
        {
            private static AutoAllocatePool<Subscriber<T>> POOL = new AutoAllocatePool<Subscriber<T>>();
            private static AutoAllocatePool<Queue<Action<T, bool>>> PublishingQueuePool
                = new AutoAllocatePool<Queue<Action<T, bool>>>();

            protected TreeNode node;
            public TreeNode Node
            {
                get => node;
                set
                {
                    // Only Subscribe<T> sets this, right after Obtain while no callbacks exist, so
                    // the setter returns before touching existence subscriptions.
                    if (node == value)
                        return;
                    node = value;
                    if (IsEmpty)
                        return;
                    if (node != null)
                        node.UnsubscribeExistence(onExistenceChanged);
                    node.SubscribeExistence(onExistenceChanged, false, false);
                }
            }
            public Action<DataExistence> onExistenceChanged { get; private set; }

            public static Subscriber<T> Obtain()
            {
                return POOL.Request();
            }

            public Subscriber()
            {
                onExistenceChanged = OnDataExistenceChanged;
                callbacks0 = new HashSet<Action<T, bool>>();
                callbacks = new HashSet<Action<T, bool>>();
            }

            /// <summary>
            /// Clears callbacks and node before going back to the pool.
            /// </summary>
            public override void Retain()
            {
                callbacks0.Clear();
                callbacks.Clear();
                node = null;
                POOL.Release(this);
            }

            public override bool IsEmpty => callbacks0.Count <= 0 && callbacks.Count <= 0;

            private HashSet<Action<T, bool>> callbacks0 { get; set; }
            private HashSet<Action<T, bool>> callbacks { get; set; }

            private void OnDataExistenceChanged(DataExistence exist)
            {
                if (IsEmpty)
                    return;
                var value = default(T);
                var success = false;
                if (exist == DataExistence.Created || exist == DataExistence.Updated)
                {
                    success = node.GetData(out value);
                }
                Publish(value, success);
            }

            public override void PublishNoExist()
            {
                Publish(default(T), false);
            }

            /// <summary>
            /// Snapshot queue as in SubscriberExistence, so callbacks may add or remove callbacks
            /// while being called.
            /// </summary>
            public void Publish(T value, bool exist)
            {
                var queue = PublishingQueuePool.Request();
                try
                {
                    foreach (var callback in callbacks0)
                        queue.Enqueue(callback);
                    foreach (var callback in callbacks)
                        queue.Enqueue(callback);
                    while (queue.Count > 0)
                        queue.Dequeue()(value, exist);
                }
                finally
                {
                    PublishingQueuePool.Release(queue);
                }
            }

            public void Publish(T value)
            {
                Publish(value, true);
            }

            /// <summary>
            /// The first callback starts watching the node's existence, which can also let a link
            /// above create data for this node. A callback already present in either set is
            /// rejected.
            /// </summary>
            public bool Add(Action<T, bool> callback)
            {
                var sub_empty = IsEmpty;
                if (callbacks0.Contains(callback))
                    return false;
                if (sub_empty && node != null)
                    node.SubscribeExistence(onExistenceChanged, false, false);
                return callbacks.Add(callback);
            }

            /// <summary>
            /// Removing the last callback stops the existence watch, which can let the node be
            /// released.
            /// </summary>
            public bool Remove(Action<T, bool> callback)
            {
                var ret = callbacks.Remove(callback) || callbacks0.Remove(callback);
                if (IsEmpty && node != null)
                    node.UnsubscribeExistence(onExistenceChanged);
                return ret;
            }
        }

        /// <summary>
        /// Flags where SelfAndDescendants combines both ranges.
        /// </summary>
        [Flags]
        public enum Range
        {
            Self = 1,
            Descendants = 2,
            SelfAndDescendants = Self | Descendants,
        }

        /// <summary>
        /// Path given as integer name indexes, decoded through DBase.GetPathName. Equals(object)
        /// and GetHashCode throw, so compare only with Equals(DPath), == or !=.
        /// </summary>
        public ref struct DPath
        {
            private ReadOnlySpan<int> Indexes;

            /// <summary>
            /// One builder shared by every ToString call.
            /// </summary>
            private static StringBuilder sb = new StringBuilder(256);

            public ref struct Enumerator
            {
                public bool MoveNext()
                {
                    return enumerator.MoveNext();
                }
                public int Current => enumerator.Current;
                private ReadOnlySpan<int>.Enumerator enumerator;
                public Enumerator(ReadOnlySpan<int>.Enumerator enumerator)
                {
                    this.enumerator = enumerator;
                }
            }
            public int Length => Indexes.Length;
            /// <summary>
            /// First and Last throw on an empty path, since they index the span.
            /// </summary>
            public string First => Singleton<DBase>.Instance.GetPathName(Indexes[0]);
            public string Last => Singleton<DBase>.Instance.GetPathName(Indexes[Length - 1]);

            public DPath(ReadOnlySpan<int> indexes)
            {
                Indexes = indexes;
            }
            public DBase.DPath Slice(int start) => new DBase.DPath(Indexes.Slice(start));
            public DBase.DPath Slice(int start, int length) => new DBase.DPath(Indexes.Slice(start, length));
            public bool StartsWith(DBase.DPath other) => (Indexes).StartsWith(other.Indexes);
            public int[] ToArray() => Indexes.ToArray();
            public Enumerator GetEnumerator() => new Enumerator(Indexes.GetEnumerator());
            public bool Equals(DPath other)
            {
                if (Length != other.Length)
                    return false;
                for (var i = 0; i < Length; i++)
                {
                    if (Indexes[i] != other.Indexes[i])
                        return false;
                }
                return true;
            }
            /// <summary>
            /// Decoded names in a disposable array that the caller must dispose.
            /// </summary>
            public DisposableArray<string> Decode()
            {
                var decode = new DisposableArray<string>(Length);
                for (var i = 0; i < Length; i++)
                    decode.Span[i] = Singleton<DBase>.Instance.GetPathName(Indexes[i]);
                return decode;
            }

            public override string ToString()
            {
                sb.Clear();
                for (var i = 0; i < Indexes.Length; i++)
                {
                    sb.Append(Singleton<DBase>.Instance.GetPathName(Indexes[i])).Append('.');
                }
                if (sb.Length > 0)
                    sb.Remove(sb.Length - 1, 1);
                return sb.ToString();
            }
            public override bool Equals(object other)
            {
                throw new NotSupportedException();
            }
            public override int GetHashCode()
            {
                throw new NotSupportedException();
            }
            public static bool operator ==(DPath a, DPath b) => a.Equals(b);
            public static bool operator !=(DPath a, DPath b) => !a.Equals(b);
            public static implicit operator DPath(ReadOnlySpan<int> indexes) => new DPath(indexes);
            public static explicit operator DPath(int[] indexes) => new DPath(indexes);
        }

        /// <summary>
        /// Root node with depth 0 and no name. It is never removed as an empty leaf and never
        /// published.
        /// </summary>
        protected readonly TreeNode treeRoot;

        public DBase()
        {
            treeRoot = TreeNode.Obtain();
        }

        /// <summary>
        /// Lets a subclass supply its own root node.
        /// </summary>
        protected DBase(TreeNode root)
        {
            treeRoot = root;
        }

        private const int MAX_SPECIAL_PATH_COUNT = 1024;
        private const int INDEX_PATH_COUNT = 1024;

        /// <summary>
        /// Registered names, each encoded as its list index, which is zero or more.
        /// </summary>
        List<string> PathNames = new List<string>();
        /// <summary>
        /// Names added by EnsurePathName, encoded as int.MinValue plus their position; at most
        /// 1024.
        /// </summary>
        List<string> SpecialPathNames = new List<string>(MAX_SPECIAL_PATH_COUNT);
        /// <summary>
        /// Cached "0".."1023" strings for numbered entries, so list and array code does not
        /// allocate them.
        /// </summary>
        static string[] IndexPathString = new string[INDEX_PATH_COUNT];
        /// <summary>
        /// Shared 64-segment buffer for DebugPrintAll and IterateAll, so iteration depth is limited
        /// to 64.
        /// </summary>
        static string[] TempPathArr = new string[64];

        static DBase()
        {
            for (var i = 0; i < INDEX_PATH_COUNT; i++)
                IndexPathString[i] = i.ToString();
        }

        /// <summary>
        /// Appends without checking for duplicates; IndexOf later finds the first copy.
        /// </summary>
        public int AddPathName(string name)
        {
            PathNames.Add(name);
            return PathNames.Count - 1;
        }

        /// <summary>
        /// Returns an existing encoding or adds a special name. Example: the first special name
        /// gives int.MinValue, and the number "5", when no name matches, gives -6. Throws once 1024
        /// special names exist.
        /// </summary>
        public int EnsurePathName(string name)
        {
            if (TryGetPathNameIndex(name, out var index))
                return index;
            if (SpecialPathNames.Count >= MAX_SPECIAL_PATH_COUNT)
                throw new Exception("Too many speical path names for DBase, more than " + MAX_SPECIAL_PATH_COUNT);
            SpecialPathNames.Add(name);
            return int.MinValue + SpecialPathNames.Count - 1;
        }

        /// <summary>
        /// Indexes outside 0..1023 log a warning and allocate a new string.
        /// </summary>
        public string IndexPathName(int index)
        {
            if (index >= INDEX_PATH_COUNT || index < 0)
            {
                Log.Warning("DBase", "Failed get index path name for {0}", index);
                return index.ToString();
            }
            return IndexPathString[index];
        }

        public bool TryGetIndexPathName(int index, out string path)
        {
            path = null;
            if (index >= INDEX_PATH_COUNT || index < 0)
            {
                return false;
            }
            path = IndexPathString[index];
            return true;
        }

        /// <summary>
        /// Callers must pass a non-negative index; GetPathName only does so.
        /// </summary>
        public string GetIndexPathName(int index)
        {
            if (index >= INDEX_PATH_COUNT)
            {
                Log.Warning("DBase", "Index {0} is out of range[{1}-{2})", index, 0, INDEX_PATH_COUNT);
                return null;
            }
            return IndexPathString[index];
        }

        /// <summary>
        /// Non-negative indexes are registered names. For a negative index, masking the sign bit
        /// gives a special-name position. Example: int.MinValue + 2 masks to 2. A numeric encoding
        /// such as -6 masks to a huge number and falls through to -(-6) - 1 = 5, giving "5".
        /// </summary>
        public string GetPathName(int index)
        {
            if (index >= 0)
            {
                if (index >= PathNames.Count)
                {
                    Log.Warning("DBase", "Index {0} for path name out of range[0-{1}]", index, PathNames.Count);
                    return null;
                }
                return PathNames[index];
            }

            var cur = index & int.MaxValue;
            if (cur >= SpecialPathNames.Count)
            {
                // A special index past the registered count also lands here, as a number of at
                // least 1024, and yields null with a warning.
                index = -index - 1;
                if (index < 0)
                {
                    Log.Warning("DBase", "Index {0} for special path name is out of range[{1}-{2}]", index, int.MinValue, int.MinValue + SpecialPathNames.Count);
                    return null;
                }

                return GetIndexPathName(index);
            }
            else
            {
                return SpecialPathNames[cur];
            }
        }

        /// <summary>
        /// Linear searches: registered names first, then special names, then a numeric name encoded
        /// as -n-1, for example "7" gives -8.
        /// </summary>
        private bool TryGetPathNameIndex(string name, out int index)
        {
            index = PathNames.IndexOf(name);
            if (index >= 0)
                return true;

            index = SpecialPathNames.IndexOf(name);
            if (index >= 0)
            {
                index += int.MinValue;
                return true;
            }

            if (int.TryParse(name, out index))
            {
                index = -index - 1;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The source path is created before the target is checked. A missing or empty target does
        /// nothing. SetLink keeps IsAncesor true, so deleting the target deletes the source with
        /// array shifting.
        /// </summary>
        public void Link(ReadOnlySpan<string> path, ReadOnlySpan<string> target)
        {
            var node = treeRoot.EnsureNode(path);
            var target_node = treeRoot.QueryNode(target);
            if (target_node == null || !target_node.HasData)
            {
                return;
            }
            node.SetLink(target_node);
        }

        public void Link(DPath path, DPath target)
        {
            var node = treeRoot.EnsureNode(path);
            var target_node = treeRoot.QueryNode(target);
            if (target_node == null || !target_node.HasData)
            {
                return;
            }
            node.SetLink(target_node);
        }

        /// <summary>
        /// Creates the path as needed; an equal value of the same type publishes nothing.
        /// </summary>
        public void Set<T>(ReadOnlySpan<string> path, T data)
        {
            treeRoot.EnsureNode(path).SetData(data);
        }

        public void Set<T>(DPath path, T data)
        {
            treeRoot.EnsureNode(path).SetData(data);
        }

        /// <summary>
        /// The last path segment must be a numbered entry under a parent with an int Count;
        /// otherwise false.
        /// </summary>
        public bool InsertBefore(ReadOnlySpan<string> path)
        {
            return treeRoot.EnsureNode(path).InsertIndexSpace();
        }

        /// <summary>
        /// Missing paths are ignored. Existing ones are deleted with children and with
        /// numbered-sibling shifting.
        /// </summary>
        public void Delete(ReadOnlySpan<string> path)
        {
            var node = treeRoot.QueryNode(path);
            if (node == null)
                return;
            node.DeleteData();
        }

        public void Delete(DPath path)
        {
            var node = treeRoot.QueryNode(path);
            if (node == null)
                return;
            node.DeleteData();
        }

        /// <summary>
        /// Restores the name tables and index strings, drops pending publishes and returns the
        /// whole tree below the root to the pools.
        /// </summary>
        public virtual void Reset()
        {
            for (int i = 0; i < INDEX_PATH_COUNT; i++)
                IndexPathString[i] = i.ToString();
            PathNames = new List<string>();
            SpecialPathNames = new List<string>(MAX_SPECIAL_PATH_COUNT);
            ResetTree();
        }

        protected virtual void ResetTree()
        {
            TreeNode.ResetStatic();
            treeRoot.Reset();
        }

        /// <summary>
        /// Follows links along the path. False when any segment is missing or the value is of
        /// another type.
        /// </summary>
        public bool Query<T>(ReadOnlySpan<string> path, out T value)
        {
            return treeRoot.GetData(path, out value);
        }

        /// <summary>
        /// The given path becomes a locked prefix, so only that subtree is logged. depth caps the
        /// total path length, prefix included, and values below zero or above 64 mean 64.
        /// </summary>
        public void DebugPrintAll(Span<string> path = default, int depth = -1)
        {
            Array.Clear(TempPathArr, 0, TempPathArr.Length);
            var p = new IteratePath(TempPathArr, 0, (depth < 0 || depth > TempPathArr.Length) ? TempPathArr.Length : depth);
            for (var i = 0; i < path.Length; i++)
            {
                p.Append(path[i]);
            }
            p.SetLock();
            treeRoot.IterateAll(p, (node, p) =>
                {
                    if (!node.HasData)
                        return;
                    node.DebugPrintData(p);
                });
        }

        /// <summary>
        /// Reports nodes with child data that pass the filter, each with "." appended as an extra
        /// segment. When a reported node is deeper than the previous one, the path with its last
        /// segment replaced by "*" is reported first. Example: a then a.b yield [a, .], [a, *], [a,
        /// b, .].
        /// </summary>
        public void IterateAll(Action<IteratePath> callback, Func<IteratePath, bool> filter = null)
        {
            Array.Clear(TempPathArr, 0, TempPathArr.Length);
            var p = new IteratePath(TempPathArr, 0, TempPathArr.Length);
            var lastDepth = 9999;
            TreeNode lastNode = null;
            treeRoot.IterateAll(p, (node, p) =>
                {
                    if (!node.HasChildData)
                        return;
                    if (filter != null && !filter(p))
                        return;
                    var span = p.Span;
                    if (p.Depth > lastDepth && lastNode.HasChildData)
                    {
                        var n = span[span.Length - 1];
                        p.Remove();
                        p.Append("*");
                        callback(p);
                        p.Remove();
                        p.Append(n);
                    }
                    lastDepth = p.Depth;
                    lastNode = node;
                    p.Append(".");
                    callback(p);
                });
        }

        /// <summary>
        /// As with Link, a missing or empty target does nothing. The list starts with no factory.
        /// </summary>
        public void List(ReadOnlySpan<string> path, ReadOnlySpan<string> target)
        {
            var node = treeRoot.EnsureNode(path);
            var target_node = treeRoot.QueryNode(target);
            if (target_node == null || !target_node.HasData)
            {
                return;
            }
            node.SetList(target_node, null);
        }

        /// <summary>
        /// Does nothing unless the node already holds a list, though the path is created.
        /// </summary>
        public void SetListFactory(ReadOnlySpan<string> path, IListFactory factory)
        {
            treeRoot.EnsureNode(path).SetListFactory(factory);
        }

        public void List(DPath path, DPath target)
        {
            var node = treeRoot.EnsureNode(path);
            var target_node = treeRoot.QueryNode(target);
            if (target_node == null || !target_node.HasData)
            {
                return;
            }
            node.SetList(target_node, null);
        }

        public void SetListFactory(DPath path, IListFactory factory)
        {
            treeRoot.EnsureNode(path).SetListFactory(factory);
        }

        /// <summary>
        /// Only NotExist and TypeMisMatch are logged; Duplicate and Success are silent.
        /// </summary>
        private void LogSubscribeResult(TreeNode.SubscribeResult result, ReadOnlySpan<string> path)
        {
            switch (result)
            {
                case TreeNode.SubscribeResult.NotExist:
                    Log.Warning("DBase", "订阅节点 {0} 失败，可能是该订阅不存在", string.Join(".", path.ToArray()));
                    break;
                case TreeNode.SubscribeResult.TypeMisMatch:
                    Log.Warning("DBase", "订阅节点 {0} 失败，该节点已经被不同数据类型订阅", string.Join(".", path.ToArray()));
                    break;
                default:
                    break;
            }
        }

        private void LogUnsubscribeResult(TreeNode.SubscribeResult result, ReadOnlySpan<string> path)
        {
            switch (result)
            {
                case TreeNode.SubscribeResult.Success:
                    break;
                case TreeNode.SubscribeResult.NoSubscriber:
                    Log.Warning("DBase", "取消订阅节点 {0} 失败，节点没有任何订阅", string.Join(".", path.ToArray()));
                    break;
                case TreeNode.SubscribeResult.TypeMisMatch:
                    Log.Warning("DBase", "取消订阅节点 {0} 失败，该节点数据类型不匹配", string.Join(".", path.ToArray()));
                    break;
                case TreeNode.SubscribeResult.NotExist:
                    Log.Warning("DBase", "取消订阅节点 {0} 失败，可能是该订阅不存在", string.Join(".", path.ToArray()));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Creates the path so a later value can be watched. The initial callback is Created when
        /// data is already published. User callbacks go in the later-called set.
        /// </summary>
        public void SubscribeExistence(ReadOnlySpan<string> path, Action<DataExistence> onChange)
        {
            var result = treeRoot.EnsureNode(path).SubscribeExistence(onChange, true);
            LogSubscribeResult(result, path);
        }

        /// <summary>
        /// Does not create nodes; a missing path is logged as having no subscriber.
        /// </summary>
        public void UnsubscribeExistence(ReadOnlySpan<string> path, Action<DataExistence> onChange)
        {
            var node = treeRoot.QueryNode(path);
            var result = TreeNode.SubscribeResult.NoSubscriber;
            if (node != null)
                result = node.UnsubscribeExistence(onChange);
            LogUnsubscribeResult(result, path);
        }

        /// <summary>
        /// The callback gets the current value at once when it is already published, and a later
        /// subscribe with another type on the same node fails.
        /// </summary>
        public void SubscribeData<T>(ReadOnlySpan<string> path, Action<T, bool> onChange)
        {
            var result = treeRoot.EnsureNode(path).Subscribe<T>(onChange);
            LogSubscribeResult(result, path);
        }

        public void UnsubscribeData<T>(ReadOnlySpan<string> path, Action<T, bool> onChange)
        {
            var node = treeRoot.QueryNode(path);
            var result = TreeNode.SubscribeResult.NoSubscriber;
            if (node != null)
                result = node.Unsubscribe(onChange);
            LogUnsubscribeResult(result, path);
        }

        /// <summary>
        /// The callback first hears of each child that already has published data.
        /// </summary>
        public void SubscribeChild(ReadOnlySpan<string> path, Action<string, bool> onChange)
        {
            var result = treeRoot.EnsureNode(path).SubscribeChildExistence(onChange, true);
            LogSubscribeResult(result, path);
        }

        public void UnsubscribeChild(ReadOnlySpan<string> path, Action<string, bool> onChange)
        {
            var node = treeRoot.QueryNode(path);
            var result = TreeNode.SubscribeResult.NoSubscriber;
            if (node != null)
                result = node.UnsubscribeChildExistence(onChange);
            LogUnsubscribeResult(result, path);
        }

		/// <summary>
		/// Toggles one static flag shared by every DBase instance. Passing false flushes every
		/// pending change, even if another caller turned deferral on.
		/// </summary>
		public void EnableDeferredPublish(bool enable)
		{
            TreeNode.EnableDeferredPublish(enable);
		}
    }
}
