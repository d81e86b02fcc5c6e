/*
 * Pools clones of a template for list bindings such as ListRidBinding: at Awake the last child
 * becomes the template, gains a BindingContext and is hidden. InstantiateItem reuses a queued
 * clone or makes a new one, then names and places it. RecycleItem hides a clone and queues it
 * again instead of destroying it. Every IListItem in a clone is told which template object it
 * mirrors.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
	public class ListItem : MonoBehaviour
	{
		public bool ItemAsSibling;

		public GameObject itemTemplate { get; private set; }
		public ToggleGroup toggleGroup { get; private set; }

		public List<GameObject> Items { get; private set; }
		public Queue<GameObject> PoolItems { get; private set; }

		private void UpdateItemTemplate()
		{
			if (itemTemplate != null)
			{
				return;
			}

			// With no children there is no template, so the component disables itself.
			if (transform.childCount <= 0)
			{
				enabled = false;
				itemTemplate = null;
				return;
			}

			itemTemplate = transform.GetChild(transform.childCount - 1).gameObject;

			if (!itemTemplate.TryGetComponent(out BindingContext _))
			{
				itemTemplate.AddComponent<BindingContext>();
			}

			itemTemplate.SetActive(false);
		}

		protected void Awake()
		{
			UpdateItemTemplate();

			Items = new List<GameObject>();
			PoolItems = new Queue<GameObject>();

			var toggle = itemTemplate != null ? itemTemplate.GetComponentInChildren<Toggle>() : null;
			if (toggle != null)
			{
				toggleGroup = toggle.group;
			}
		}

		protected void OnDisable()
		{
			// Runs from the end because RecycleItem removes each item from Items.
			for (var i = Items.Count - 1; i >= 0; i--)
			{
				RecycleItem(Items[i]);
			}
		}

		public void UpdateItemIndex(GameObject item, int index, string name)
		{
			var itemTransform = item.transform;
			// Moved to its index as InstantiateItem places a new clone.
			if (index >= 0)
			{
				SetItemSiblingIndex(itemTransform, index);
			}
			NotifyChildrenItemInstantiate(itemTemplate.transform, itemTransform, index, name);
		}

		public void InstantiateItem(int index) { InstantiateItem(index, null); }

		public GameObject InstantiateItem(int index, string name)
		{
			var parent = ItemAsSibling && transform.parent != null ? transform.parent : transform;
			var item = PoolItems.Count > 0 ? PoolItems.Dequeue() : Object.Instantiate(itemTemplate, parent, false);
			// The name is the template name plus the given name, or the 1-based index when the
			// name is empty: index 2 with no name on a template Row gives Row_3.
			item.name = itemTemplate.name + "_" + (string.IsNullOrEmpty(name) ? (index + 1).ToString() : name);
			if (index >= 0)
			{
				SetItemSiblingIndex(item.transform, index);
			}
			Items.Add(item);

			NotifyChildrenItemInstantiate(itemTemplate.transform, item.transform, index, name);
			if (!item.activeSelf)
			{
				item.SetActive(true);
			}

			return item;
		}

		private void SetItemSiblingIndex(Transform item, int index)
		{
			if (item.parent == transform.parent)
			{
				// Clones beside this object go right after it: with this object at sibling index
				// 4, index 0 lands at 5 and index 1 at 6.
				item.SetSiblingIndex(transform.GetSiblingIndex() + index + 1);
			}
			else
			{
				item.SetSiblingIndex(itemTemplate.transform.GetSiblingIndex() + index + 1);
			}
		}

		public void RecycleItem(GameObject item)
		{
			Items.Remove(item);
			item.name = itemTemplate.name;

			item.SetActive(false);
			// Pooled clones go last so they don't shift the indexed ones.
			item.transform.SetAsLastSibling();
			PoolItems.Enqueue(item);
		}

		private static List<IListItem> itemInterfaces = new List<IListItem>();
		private void NotifyChildrenItemInstantiate(Transform origin, Transform instance, int index, string name)
		{
			instance.GetComponents(itemInterfaces);
			foreach (var item in itemInterfaces)
			{
				item.OnInstantiateFromTemplate(itemTemplate, origin.gameObject, instance.gameObject, index, name);
			}

			// Walks template and clone child by child in step, which relies on the clone keeping
			// the template's child order.
			for (int i = 0; i < origin.childCount; i++)
			{
				NotifyChildrenItemInstantiate(origin.GetChild(i), instance.GetChild(i), index, name);
			}
		}
	}
}
