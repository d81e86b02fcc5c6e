using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using XLua;
using XLua.LuaDLL;
using MS.CommonUtils;
using Bloom.QuavoTra.Gameplay;

namespace Bloom.QuavoTra.Common
{
    public partial class xLuaDBase : DBase
    {
        static readonly byte[] __BuiltinScript__ = System.Text.Encoding.UTF8.GetBytes(@"

local create_link_mt = function()
    local links = {}
    local mt = {
        lua_link_mt = true,
        links = links,

        __index = function(t, key)
            local info = links[key]
            if info then
                return info.target[info.key]
            end
            info = links['__self']
            return info and info[key] or nil
        end,
    }

    return mt
end

function add_child(table, child)
    assert(table)

    local key = child.__name
    local v = table[key]
    table[key] = child
    child.parent = table
    local mt = getmetatable(table)
    -- print('debug add_child', table, key, child, v, mt)

    if v and not (type(v) == 'table') then
        child['__value'] = v
    end

    if mt and mt.lua_link_mt then
        local info = mt.links[key]
        local target = nil
        if info then
            target = info.target[info.key]
            -- print('debug target = info.target[info.key]', info, info.target, info.key)
        elseif type(v) == 'table' then
            target = v
            -- print('debug target = v', target)
        end

        if target then
            local child_mt = create_link_mt()
            assert(not (target == child))
            child_mt.links['__self'] = target
            setmetatable(child, child_mt)
            -- print('debug add_child ' .. key .. ' child ' .. tostring(child) .. ' link to ' .. tostring(target) .. ' ' .. target.__name)
        end
    end
end

function new_child(table, key, node)
    local child = {
        parent = table,
        __name = key,
        __node = node
    }

    if table then
        add_child(table, child)
    end

    return child
end

function link_target(table, key0, target, key1)
    -- target == nil, key1 == nil 时表示删除连接
    -- 实现方式是给 table 设置特殊的 metatable

    local mt = getmetatable(table)
    if not mt then
        mt = create_link_mt()
        setmetatable(table, mt)
    end

    assert(mt.lua_link_mt == true)
    assert(mt.links)

    local child = rawget(table, key0)
    if not target then
        mt.links[key0] = nil
        -- print('debug ddd: ' .. tostring(table) .. '[' .. table.__name .. '/meta' .. tostring(mt) .. '] link key ' .. key0 .. ' -> nil') ----////
        if type(child) == 'table' then
            local child_mt = getmetatable(child)
            assert(child_mt and child_mt.lua_link_mt == true and child_mt.links)
            child_mt.links['__self'] = nil
            -- print('debug eee: ' .. tostring(child) .. '[' .. child.__name .. '/meta' .. tostring(child_mt) .. '] link key __self -> nil') ----////

            if next(child_mt.links) == nil then
                setmetatable(child, nil)
            end
        end

        if next(mt.links) == nil then
            setmetatable(table, nil)
        end
    else
        local target_child = target[key1]
        -- print('debug link_target, from: ' .. table.__name .. '[' .. tostring(table) .. '].' .. key0 .. ' to : ' .. target.__name .. '[' .. tostring(target) .. '].' .. key1) ----////
        assert(not (child == target_child))

        mt.links[key0] = nil
        -- print('debug fff: ' .. tostring(table) .. '[' .. table.__name .. '/meta' .. tostring(mt) .. '] link key ' .. key0 .. ' -> nil') ----////
        if type(child) == 'table' then
            local child_mt = getmetatable(child)
            if not child_mt then
                child_mt = create_link_mt()
                setmetatable(child, child_mt)
            end

            assert(child_mt and child_mt.lua_link_mt == true and child_mt.links)

            assert(not (target_child == child))
            child_mt.links['__self'] = target_child
            -- print('debug ggg: ' .. tostring(child) .. '[' .. child.__name .. '/meta' .. tostring(child_mt) .. '] link key __self -> ' .. tostring(target_child) .. '[' .. target_child.__name .. ']') ----////
        end
        mt.links[key0] = {target = target, key = key1}
        -- print('debug hhh: ' .. tostring(table) .. '[' .. table.__name .. '/meta' .. tostring(mt) .. '] link key ' .. key0 .. ' -> ' .. tostring(target) .. '[' .. target.__name .. ']/' .. key1) ----////
    end
end

function remove_key(table, key)
    -- print('debug remove_key', table, key)
    table[key] = nil
end

function clean_table(table)
    -- print('debug clean_table', table)
    setmetatable(table, nil)
    for k in next, table do rawset(table, k, nil) end
end

");

        static Func<LuaTable, string, TreeNode, LuaTable> LuaNewChild;
        [CSharpCallLua]
        public delegate void TipSubscribeDelegate(int tipId, LuaTable table, ref bool done);
        static Action<LuaTable, LuaTable> LuaAddChild;
        static Action<LuaTable, string, LuaTable, string> LuaLinkTarget;
        static Action<LuaTable, string> LuaRemoveKey;
        static Action<LuaTable> LuaCleanTable;

        public static xLuaDBase Instance
        {
            get
            {
                return Singleton<DBase>.Instance as xLuaDBase;
            }
        }

        static xLuaDBase()
        {
            Singleton<xLuaManager>.Instance.DoScript(__BuiltinScript__, SourceCode.__FILE_NAME__(), (LuaTable env) =>
            {
                env.Get("new_child", out LuaNewChild);
                env.Get("add_child", out LuaAddChild);
                env.Get("link_target", out LuaLinkTarget);
                env.Get("remove_key", out LuaRemoveKey);
                env.Get("clean_table", out LuaCleanTable);
            }, null);
        }

        public static void Integrate()
        {
            xLuaTreeNode.Integrate();
            Singleton<DBase>.RegisterInstanceType<xLuaDBase>();
        }

        private Dictionary<string, List<LuaFunction>> allTipCallbacks = new Dictionary<string, List<LuaFunction>>();
        private List<LuaFunction> executingTipCallbacks = new List<LuaFunction>();
        private Dictionary<(string, LuaFunction), LuaSubNode> allSubNode = new Dictionary<(string, LuaFunction), LuaSubNode>();
        private LuaTable rootTable;
        private xLuaTreeNode rootNode;

        public xLuaDBase()
            : base(new xLuaTreeNode())
        {
            rootNode = treeRoot as xLuaTreeNode;
            TreeNode.NodeDataPoolCreator = rootNode;
            TreeNode.LinkDataPool.Register<xLuaLinkData>();
            rootTable = LuaNewChild(null, string.Empty, rootNode);
            rootNode.luaTable = rootTable;
            Singleton<xLuaManager>.Instance.SetGlobal("Dbase", rootTable);
        }

        public override void Reset()
        {
            base.Reset();
            foreach(var pair in allTipCallbacks)
            {
                TipManager.UnsubscribeTip(pair.Key, OnTipCallback);
            }
            allTipCallbacks = new Dictionary<string, List<LuaFunction>>();
            executingTipCallbacks = new List<LuaFunction>();
            allSubNode = new Dictionary<(string, LuaFunction), LuaSubNode>();
        }

        protected override void ResetTree()
        {
            base.ResetTree();
            rootTable = LuaNewChild(null, string.Empty, rootNode);
            rootNode.luaTable = rootTable;
            Singleton<xLuaManager>.Instance.SetGlobal("Dbase", rootTable);
        }

        public LuaTable QueryLuaTable(ReadOnlySpan<string> path)
        {
            return (treeRoot.QueryNode(path) as xLuaTreeNode)?.luaTable;
        }

        public bool IsLinkNodeTo(LuaTable table, LuaTable to)
        {
            if (table == null || to == null)
            {
                return false;
            }

            var data0 = table.Get<TreeNode>("__node");
            var data1 = to.Get<TreeNode>("__node");
            if (data0 == null || data1 == null)
            {
                return false;
            }
            return data0.IsLinkTo(data1);
        }

        public void UpdateLink(LuaTable data, string key, LuaTable target, string targetKey = null, bool isAncestor = true)
        {
            if (data == null)
            {
                return;
            }

            var dataNode = data.Get<TreeNode>("__node");
            if (dataNode == null)
            {
                return;
            }

            if (target == null)
            {
                return;
            }

            var targetNode = target.Get<TreeNode>("__node");
            if (targetNode == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(key))
            {
                if(key.Contains("."))
                    dataNode = dataNode.QueryNode(key.Split('.'), true);
                else
                    dataNode = dataNode.QueryNode(key, true);
            }

            if (!string.IsNullOrEmpty(targetKey))
            {
                if(targetKey.Contains("."))
                    targetNode = targetNode.QueryNode(targetKey.Split('.'), true);
                else
                    targetNode = targetNode.QueryNode(targetKey, true);
            }

            dataNode.SetLink(targetNode, isAncestor);
        }

        public void UpdateList(LuaTable data, string key, LuaTable target, IListFactory factory = null)
        {
            if (data == null)
            {
                return;
            }

            var dataNode = data.Get<TreeNode>("__node");
            if (dataNode == null)
            {
                return;
            }

            if (target == null)
            {
                return;
            }

            var targetNode = target.Get<TreeNode>("__node");
            if (targetNode == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(key))
            {
                if (key.Contains("."))
                    dataNode = dataNode.QueryNode(key.Split('.'), true);
                else
                    dataNode = dataNode.QueryNode(key, true);
            }

            dataNode.SetList(targetNode, factory);
        }

        public void RefreshList(LuaTable data)
        {
            if (data == null)
            {
                return;
            }

            var dataNode = data.Get<TreeNode>("__node");
            if (dataNode == null)
            {
                return;
            }

            dataNode.RefreshList();
        }

        public void UpdateData<T>(LuaTable data, string key,  T value)
        {
            var dataNode = data.Get<TreeNode>("__node");
            if (dataNode == null)
            {
                return;
            }

            if (key == null)
            {
                return;
            }

            if (key.Contains("."))
                dataNode = dataNode.QueryNode(key.Split('.'), true);
            else
                dataNode = dataNode.QueryNode(key, true);

            dataNode.SetData(value);
        }

        public void InsertKey(LuaTable data, string key, int space = 1)
        {
            var dataNode = data.Get<TreeNode>("__node");
            if (dataNode == null)
            {
                return;
            }

            if (key != null)
            {
                if (key.Contains("."))
                    dataNode = dataNode.QueryNode(key.Split('.'), true);
                else
                    dataNode = dataNode.QueryNode(key, true);
            }

            dataNode.InsertIndexSpace(space);
        }

        public void DeleteData(LuaTable data, string key, bool parse_array, bool include_children = true)
        {
            var dataNode = data.Get<TreeNode>("__node");
            if (dataNode == null)
            {
                return;
            }

            if (key != null)
            {
                if (key.Contains("."))
                    dataNode = dataNode.QueryNode(key.Split('.'), true);
                else
                    dataNode = dataNode.QueryNode(key, true);
            }

            dataNode.DeleteData(include_children, parse_array);
        }


        // Kept as Lua functions, not delegates: each call from Lua brings a new delegate.
        public bool LuaSubscribeTip(string category, LuaFunction callback)
        {
            if (!allTipCallbacks.TryGetValue(category, out var list))
            {
                list = new List<LuaFunction>();
                allTipCallbacks.Add(category, list);
            }

            if (list.Count <= 0)
            {
                TipManager.SubscribeTip(category, OnTipCallback);
            }
            list.Add(callback);
            return false;
        }

        public void LuaUnsubscribeTip(string category, LuaFunction callback)
        {
            if (!allTipCallbacks.TryGetValue(category, out var list))
            {
                return;
            }
            list.Remove(callback);

            if (list.Count <= 0)
            {
                TipManager.UnsubscribeTip(category, OnTipCallback);
            }
        }

        void OnTipCallback(string category, int tipId)
        {
            var tipNode = treeRoot.QueryNode("Tip");
            var tipPath = IndexPathName(tipId);
            var tipData = tipNode?.QueryNode(tipPath) as xLuaTreeNode;

            if (!allTipCallbacks.TryGetValue(category, out var list))
            {
                return ;
            }

            executingTipCallbacks.Clear();
            executingTipCallbacks.AddRange(list);

            // Every callback gets the tip's table; the tip is done once, after them all.
            var anyDone = false;
            foreach (var cb in executingTipCallbacks)
            {
                var done = true;
                cb.Cast<TipSubscribeDelegate>()(tipId, tipData?.luaTable, ref done);
                if (done)
                {
                    anyDone = true;
                }
            }

            if (anyDone)
            {
                TipManager.NotifyTipDone(tipId);
            }
        }

        class LuaSubNode
        {
            private static readonly Queue<LuaSubNode> POOL = new Queue<LuaSubNode>();

            public static LuaSubNode Obtain(string path, Action<bool, string> onChange, bool childSub = false)
            {
                var node = POOL.Count <= 0 ? new LuaSubNode() : POOL.Dequeue();
                node.Path = path;
                node.OnChange = onChange;
                node.PathArr = path.Split('.');
                if (childSub)
                {
                    node.callbackChild = node.ChildSubCallback;
                    Singleton<DBase>.Instance.SubscribeChild(node.PathArr, node.callbackChild);
                }
                else
                {
                    node.callback = node.SubCallback;
                    Singleton<DBase>.Instance.SubscribeExistence(node.PathArr, node.callback);
                }
                return node;
            }
            public void Release()
            {
                if (callbackChild != null)
                {
                    Singleton<DBase>.Instance.UnsubscribeChild(PathArr, callbackChild);
                }
                if(callback != null)
                {
                    Singleton<DBase>.Instance.UnsubscribeExistence(PathArr, callback);
                }

                Path = null;
                OnChange = null;
                callback = null;
                callbackChild = null;
                POOL.Enqueue(this);
            }

            public string Path { get; private set; }
            public Action<bool, string> OnChange { get; private set; }
            public string[] PathArr { get; private set; }

            Action<DBase.DataExistence> callback;
            Action<string, bool> callbackChild;

            void ChildSubCallback(string key, bool exist)
            {
                OnChange.SafeInvoke(exist, key);
            }

            void SubCallback(DBase.DataExistence exist)
            {
                OnChange.SafeInvoke(exist != DataExistence.Deleted, null);
            }
        }

        // Keyed by the Lua function, not by a delegate: each call from Lua brings a new delegate.
        public bool LuaUnsubscribe(string path, LuaFunction onChange)
        {
            if(!allSubNode.TryGetValue((path, onChange), out var node))
            {
                return false;
            }

            node.Release();
            allSubNode.Remove((path, onChange));
            return true;
        }

        public void LuaSubscribeChild(string path, LuaFunction onChange)
        {
            // A function already subscribed on this path is not subscribed again.
            if (allSubNode.ContainsKey((path, onChange)))
                return;
            var node = LuaSubNode.Obtain(path, onChange.Cast<Action<bool, string>>(), true);
            allSubNode.Add((path, onChange), node);
        }

        public void LuaSubscribe(string path, LuaFunction onChange)
        {
            // A function already subscribed on this path is not subscribed again.
            if (allSubNode.ContainsKey((path, onChange)))
                return;
            var node = LuaSubNode.Obtain(path, onChange.Cast<Action<bool, string>>());
            allSubNode.Add((path, onChange), node);
        }

        class xLuaNodeData<T> : TreeNode.NodeData<T>, IxLuaNodeData
        {
            public override void Commit()
            {
                base.Commit();
                var node = Node as xLuaTreeNode;
                if (node.luaTable != null)
                {
                    node.luaTable.Set("__value", Value);
                    return;
                }

                var data = (node.parent as xLuaTreeNode).luaTable;
                data.Set(node.name, Value);
            }

            public override void Stash()
            {
                var node = Node as xLuaTreeNode;
                if (node != null && node.luaTable != null)
                {
                    LuaRemoveKey(node.luaTable, "__value");
                    base.Stash();
                    return;
                }

                var parentData = (Node.parent as xLuaTreeNode).luaTable;
                LuaRemoveKey(parentData, Node.name);

                base.Stash();
            }
        }

        class xLuaLinkData : TreeNode.LinkData, IxLuaNodeData
        {
            public override void Commit()
            {
                var node = Node as xLuaTreeNode;
                var target = Target as xLuaTreeNode;

                var targetParent = target.parent as xLuaTreeNode;

                var parent = node.parent as xLuaTreeNode;

                LuaLinkTarget(parent.luaTable, node.name, targetParent.luaTable, target.name);
                base.Commit();
            }

            public override void Stash()
            {
                var node = Node as xLuaTreeNode;
                var parent = node.parent as xLuaTreeNode;
                LuaLinkTarget(parent.luaTable, node.name, null, null);
                base.Stash();
            }
        }

#if !TOLUA
        class xLuaTreeNode : TreeNode, TreeNode.INodeDataPoolCreator
        {
            public LuaTable luaTable;

            public static void Integrate()
            {
                TreeNodePool.Register<xLuaTreeNode>();
            }

            public Lazy<IObjectPool<TreeNode.NodeData<T>>> CreatePoolInstance<T>()
            {
                return new Lazy<IObjectPool<TreeNode.NodeData<T>>>(CreateSingleton<T>);
            }

            static IObjectPool<TreeNode.NodeData<T>> CreateSingleton<T>()
            {
                return new AutoAllocatePool<xLuaNodeData<T>, TreeNode.NodeData<T>>();
            }


            public override void Reset()
            {
                if (luaTable != null)
                {
                    LuaCleanTable(luaTable);
                    luaTable = null;
                }

                if (!HasData && !HasCachedData && data == null && parent != null)
                {
                    //使用不带 data 的普通类型 table 作为父节点时无法删除该父节点内容
                    var parentData = (parent as xLuaTreeNode).luaTable;
                    if (parentData != null)
                    {
                        LuaRemoveKey(parentData, name);
                    }
                }

                base.Reset();
            }

            protected override void SetNodeChildDataWithoutPublish(bool has)
            {
                base.SetNodeChildDataWithoutPublish(has);
                if (!has)
                {
                    return;
                }

                var parentData = parent != null ? (parent as xLuaTreeNode).luaTable : null;
                if (luaTable == null)
                {
                    luaTable = LuaNewChild(parentData, name, this);
                }

                foreach(var pair in this)
                {
                    var node = pair.Value as xLuaTreeNode;
                    if(node.luaTable != null && !node.luaTable.ContainsKey<string>("parent"))
                    {
                        LuaAddChild(luaTable, node.luaTable);
                    }
                }

            }

            protected override void ExecuteDataPublish(DataExistence exist)
            {
                if (exist != DataExistence.Deleted && luaTable != null && !HasSelfData && !hasChildData)
                {
                    luaTable = null;
                    if(parent != null)
                    {
                        var parentData = (parent as xLuaTreeNode).luaTable;
                        if (parentData != null)
                        {
                            LuaRemoveKey(parentData, name);
                        }
                    }
                }
                base.ExecuteDataPublish(exist);
            }
        }
#endif
    }

    public static class xLuaModule
    {
        public static bool Integrated { get; private set; }

        public static void Integrate()
        {
            if (Integrated)
            {
                return;
            }

            Integrated = true;

            xLuaDBase.Integrate();
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void Init()
        {
            Integrate();
            Singleton<xLuaManager>.Instance.SetGlobal("GameServer", OnlineServer.Game);
            LuaOnlineServer.BindLua("GameServer", OnlineServer.Game);
            OnlineServer.Game.RegisterMessageType<RunLua>();
        }
    }
}
