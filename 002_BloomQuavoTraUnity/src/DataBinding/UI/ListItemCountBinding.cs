/*
 * Binds an int count to clones of this object's last child, and acts as its own target.
 * UpdateValue makes clones only as the count grows, shows the first count of them and hides the
 * rest without destroying any. StopBinding marks the count invalid, so the next StartBinding hides
 * every clone unless a count arrives first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
	[DisallowMultipleComponent]
	[BindingTargetType(typeof(ListItemCountBinding))]
	[DefaultExecutionOrder(19)]
	public class ListItemCountBinding : DBaseDataBinding<int>, IBindingTarget<int>
	{
		public List<GameObject> Items { get; private set; }
		private GameObject itemTemplate;
		private ToggleGroup toggleGroup;
		public bool ItemAsSibling;
		private bool countInvalid;

		private void UpdateItemTemplate()
		{
			if (itemTemplate != null)
			{
				return;
			}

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

		protected override void Awake()
		{
			base.Awake();

			// If this object sits under another ListItemCountBinding, the parent picks its
			// template first; when that leaves this object inactive because it was the parent's
			// template, setup stops here and Items stays unset.
			if (transform.parent != null && transform.parent.TryGetComponent(out ListItemCountBinding parentbinder) && this != parentbinder)
			{
				parentbinder.UpdateItemTemplate();
				if (!gameObject.activeInHierarchy)
				{
					return;
				}
			}

			UpdateItemTemplate();

			Items = new List<GameObject>();

			var toggle = itemTemplate != null ? itemTemplate.GetComponentInChildren<Toggle>() : null;
			if (toggle != null)
			{
				toggleGroup = toggle.group;
			}
		}

		protected override void OnDisable()
		{
			base.OnDisable();

			// Clones placed beside this object aren't its children, so they are hidden explicitly
			// when it is disabled.
			if (ItemAsSibling)
			{
				foreach (var item in Items)
				{
					item.SetActive(false);
				}
			}
		}

		public override void StopBinding()
		{
			countInvalid = true;
			base.StopBinding();
		}

		public override void StartBinding()
		{
			base.StartBinding();

			// Any UpdateValue call clears countInvalid, so this reset to zero runs only if no
			// count has been applied since StopBinding.
			if (countInvalid)
			{
				UpdateValue(0);
			}
		}

		public void UpdateValue(int count)
		{
			countInvalid = false;

			// Example: with 2 clones and count 4, clones 3 and 4 are made and named Row_3 and
			// Row_4 for a template Row; a later count of 1 hides clones 2 to 4.
			for (var i = 0; i < count; i++)
			{
				if (Items.Count <= i)
				{
					var o = InstantiateItem(i);
					Items.Add(o);
					o.name = itemTemplate.name + "_" + (i + 1);
					NotifyChildrenItemInstantiate(itemTemplate.transform, o.transform, i);
				}

				if (!Items[i].activeSelf)
				{
					Items[i].SetActive(true);
				}
			}

			for (int i = count; i < Items.Count; i++)
			{
				Items[i].SetActive(false);
			}

			if (toggleGroup != null)
			{
				toggleGroup.EnsureValidState();
			}
		}

		public override void OnBeforeSerialize()
		{
			if (!gameObject)
			{
				return;
			}

			if (transform.childCount <= 0)
			{
				return;
			}

			transform.GetChild(transform.childCount - 1).gameObject.SetActive(false);

			base.OnBeforeSerialize();
		}

		private GameObject InstantiateItem(int index)
		{
			if (!ItemAsSibling || transform.parent == null)
			{
				return Instantiate(itemTemplate, transform, false);
			}

			var obj = Instantiate(itemTemplate, transform.parent, false);
			// In sibling mode clone i goes to this object's sibling index plus i plus 1: with this
			// object at 3, clone 0 lands at 4.
			obj.transform.SetSiblingIndex(transform.GetSiblingIndex() + index + 1);
			return obj;
		}

		private static List<IListItem> itemInterfaces = new List<IListItem>();
		private void NotifyChildrenItemInstantiate(Transform origin, Transform instance, int index)
		{
			instance.GetComponents(itemInterfaces);
			foreach (var item in itemInterfaces)
			{
				item.OnInstantiateFromTemplate(itemTemplate, origin.gameObject, instance.gameObject, index, null);
			}

			for (int i = 0; i < origin.childCount; i++)
			{
				NotifyChildrenItemInstantiate(origin.GetChild(i), instance.GetChild(i), index);
			}
		}
	}
}
