/*
 * Keeps one list item per distinct rid under the bound path. StartBinding subscribes to child
 * changes there. Each integer child key that appears gets its own subscriber on key.rid, and
 * OnSubscribeChanged turns that rid's changes into ListItem clones, which ridItems holds by rid.
 * allRids maps keys to rids, so keys sharing a rid share one item. StopBinding drops all
 * subscribers and recycles every active item.
 */
using System.Collections.Generic;
using Bloom.QuavoTra.Common;
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
	[DisallowMultipleComponent]
	[BindingTargetType(typeof(ListRidBinding))]
	[RequireComponent(typeof(ListItem))]
	[DefaultExecutionOrder(19)]
	public class ListRidBinding : DBaseDataBinding<KeyValuePair<string, object>>, IBindingTarget<KeyValuePair<string, object>>
	{
		private ListItem listItem;

		private Dictionary<string, DBaseSubscriber<string>> ridSubscribers = new Dictionary<string, DBaseSubscriber<string>>();
		private Dictionary<string, string> allRids = new Dictionary<string, string>();
		private Dictionary<string, GameObject> ridItems = new Dictionary<string, GameObject>();

		private static Dictionary<string, DBasePathData> allKeyPaths = new Dictionary<string, DBasePathData>();
		/// <summary>
		/// Caches the path for a key in a static map shared by all instances: key 3 gives RawString
		/// 3.rid and Array [3, rid].
		/// </summary>
		private static DBasePathData GetDPath(string key)
		{
			if (!allKeyPaths.TryGetValue(key, out var dpath))
			{
				dpath = new DBasePathData
				{
					RawString = key + ".rid",
					Array = new string[] { key, "rid" }
				};
				allKeyPaths.Add(key, dpath);
			}
			return dpath;
		}

		protected override void Awake()
		{
			base.Awake();
			listItem = GetComponent<ListItem>();
		}

		/// <summary>
		/// DBase publishes no value for a list node, only its children: each child key is passed on
		/// as present (true) or gone (null).
		/// </summary>
		public override void StartBinding()
		{
			base.StartBinding();
			if (!IsBinding)
			{
				return;
			}

			using var path = BindingHelper.Instance.GetBindingPath(gameObject, PathDatum.Datum[0].Array);
			DBase.Instance.SubscribeChild(path.Span, OnChildChanged);
		}

		/// <summary>
		/// Drops every key, and with it every item, so that a restart builds them again.
		/// </summary>
		public override void StopBinding()
		{
			if (IsBinding)
			{
				using var path = BindingHelper.Instance.GetBindingPath(gameObject, PathDatum.Datum[0].Array);
				DBase.Instance.UnsubscribeChild(path.Span, OnChildChanged);
			}

			foreach (var sub in ridSubscribers.Values)
			{
				sub.Unsubscribe();
				sub.Retain();
			}

			foreach (var item in ridItems.Values)
			{
				if (item.activeSelf)
				{
					listItem.RecycleItem(item);
				}
			}

			ridSubscribers.Clear();
			allRids.Clear();
			ridItems.Clear();
			base.StopBinding();
		}

		private void OnChildChanged(string key, bool exists)
		{
			UpdateValue(new KeyValuePair<string, object>(key, exists ? true : null));
		}
		public void UpdateValue(KeyValuePair<string, object> kvp)
		{
			var key = kvp.Key;
			// Only integer keys count as list entries; any other key is ignored.
			if (!int.TryParse(key, out var index))
			{
				return;
			}

			ridSubscribers.TryGetValue(key, out var sub);
			// A null value means the key is gone, and only its subscriber is dropped here.
			if (kvp.Value == null)
			{
				ridSubscribers.Remove(key);
				if (sub != null)
				{
					sub.Unsubscribe();
					sub.Retain();
				}
				return;
			}

			// A key that already has a subscriber (e.g. the list relinked) keeps it; it follows the
			// key's rid itself.
			if (sub != null)
			{
				return;
			}

			sub = GetDPath(key).Build<string>(this);
			ridSubscribers.Add(key, sub);
			// If subscribing fails the subscriber is dropped, so a later notice for this key
			// builds a new one.
			if (!sub.TrySubscribe())
			{
				ridSubscribers.Remove(key);
				sub.Retain();
			}
		}

		public override void OnSubscribeChanged(IDBaseSubscriber subscriber)
		{
			var sub = subscriber as DBaseSubscriber<string>;
			// Changes from subscribers other than the per-key ones go to the base binding.
			if (sub == null || !ridSubscribers.ContainsValue(sub))
			{
				base.OnSubscribeChanged(subscriber);
				return;
			}

			string key = null;
			foreach (var kvp in ridSubscribers)
			{
				if (kvp.Value == sub)
				{
					key = kvp.Key;
					break;
				}
			}

			// Example: key 0 had rid a and now reports b, which no other key holds; addRid becomes
			// b, and removeRid stays a unless another key still maps to a.
			var hadOldRid = allRids.TryGetValue(key, out var oldRid);
			var newRid = sub.Value;
			string removeRid = hadOldRid ? oldRid : null;
			string addRid = newRid;

			// A vanished value drops the key's rid; its item is recycled only if no other key
			// still holds that rid.
			if (!sub.ValueExist)
			{
				addRid = null;
				allRids.Remove(key);
			}
			else if (newRid == oldRid)
			{
				removeRid = null;
				addRid = null;
			}
			else
			{
				foreach (var kvp in allRids)
				{
					// If another key already shows newRid, no second item is made for it.
					if (kvp.Value == newRid)
					{
						addRid = null;
						break;
					}
				}

				allRids[key] = newRid;
				// An existing item for newRid is moved to this key's index, and its IListItem
				// components are told of the new index.
				if (ridItems.TryGetValue(newRid, out var item))
				{
					int.TryParse(key, out var index);
					listItem.UpdateItemIndex(item, index, newRid);
				}
			}

			// allRids is already updated by now, so only other keys can keep oldRid's item alive.
			foreach (var kvp in allRids)
			{
				if (kvp.Value == oldRid)
				{
					removeRid = null;
					break;
				}
			}

			if (addRid == null && removeRid == null)
			{
				return;
			}

			if (addRid != null)
			{
				var index = 0;
				foreach (var kvp in ridSubscribers)
				{
					if (kvp.Value == sub)
					{
						int.TryParse(key, out index);
						break;
					}
				}
				ridItems.Add(addRid, listItem.InstantiateItem(index, addRid));
			}
			if (removeRid != null)
			{
				ridItems.TryGetValue(removeRid, out var item);
				ridItems.Remove(removeRid);
				listItem.RecycleItem(item);
			}

			if (listItem.toggleGroup != null)
			{
				listItem.toggleGroup.EnsureValidState();
			}
		}
	}
}
