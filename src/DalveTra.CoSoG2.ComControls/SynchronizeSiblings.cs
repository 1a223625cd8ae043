using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DalveTra.Core.Diagnostics;
using DalveTra.WpfCore.ObjectHelper;
using System.Runtime.CompilerServices;
using DalveTra.LanreLio.Core;

namespace DalveTra.CoSoG2.ComControls
{
	internal class SynchronizeSiblings
	{
		internal List<ComControlBase> MainComControls = new List<ComControlBase>();

		internal SynchronizeSiblings()
		{
			CollectAllGraphicalElements();
		}

		private void HandleUpdateSiblings(object sender, ComControlBase.UpdateSiblingsEventArgs e)
		{
			// A sub control forwards to its main control, and the main control fans out to all its
			// sub controls, including the sender itself.
			var item = (ComControlBase)sender;
			var owner = item.MainControl ?? item;

			owner.UpdateValuesFromSibling(item, e);

			if (owner.SubControls != null)
				foreach (var subItem in owner.SubControls)
				{
					subItem.UpdateValuesFromSibling(item, e);
				}
		}

		/// <summary>
		/// Collect all Elements which are derived from ComControlBase and create a calllist mainControl / [subcontrols]
		/// Later on a new Element is found: first search in mainControl List then in the subcontrol lists
		/// </summary>
		private void CollectAllGraphicalElements()
		{
			// Only windows open at construction time are scanned; controls created later are never
			// linked.
			var allComControlBaseElements = new List<ComControlBase>();

			foreach (Window window in Application.Current.Windows)
			{
			   foreach (var item in DalveTra.WpfCore.ObjectHelper.ObjectSearch.FindLogicalChildren<ComControlBase>(window))
				{
					item.ParentWindow = window;
					allComControlBaseElements.Add(item);
				}
			}

			//  remove levelmeters from normal call list - in this element already logwidgetcallback is setting parameters -> we can handle this parameter special
			allComControlBaseElements.RemoveAll(p => p.ParIsPassive);
			//  a control without a parameter id (MeParID 0) reads no device parameter and has no siblings
			allComControlBaseElements.RemoveAll(p => p.MeParID == 0);

			//  collect all ParID & Inst combinations in a list
			var allMeParIdAndInstCombos = new List<MeParIdAndInst>();
			// Distinct MeParID/MeParInst pairs, kept in the order first seen, so the first control
			// decides the main control order.
			foreach (var newItem in allComControlBaseElements
				.Where(newItem => !allMeParIdAndInstCombos.Exists(p => p.Id == newItem.MeParID && p.Inst == newItem.MeParInst)))
			{
				allMeParIdAndInstCombos.Add(new MeParIdAndInst { Id = newItem.MeParID, Inst = newItem.MeParInst });
			}

			//  First of all, collect "main" controls. Maybe 2 components have same MeParID & MeParInst -> try to find mainControl. Else, choose first as mainControl
			foreach (var combo in allMeParIdAndInstCombos)
			{
				// A control with a name or a description is preferred as main, since its ParName
				// feeds the renaming below.
				bool hasBeenAdded = false;
				foreach (var availableComControl in allComControlBaseElements.Where(p => p.MeParID == combo.Id && p.MeParInst == combo.Inst))
				{
					if (!string.IsNullOrEmpty(availableComControl.ParName) || !string.IsNullOrEmpty(availableComControl.ParDescription))
					{
						MainComControls.Add(availableComControl);
						hasBeenAdded = true;
						break;
					}
				}

				if (!hasBeenAdded)	//  MainControl has not been found yet -> choose first one
					MainComControls.Add(allComControlBaseElements.First(p => p.MeParID == combo.Id && p.MeParInst == combo.Inst));
			}
			//  then finally assign remaining ComControlBase elements to subcontrol lists or chance MainControls. Null means, that it is only the MainControl
			foreach (ComControlBase newSubItem in allComControlBaseElements)
			{
				// Every pair has exactly one main control, so mainItem is never null here.
				ComControlBase mainItem = MainComControls.FirstOrDefault(p => p.MeParID == newSubItem.MeParID && p.MeParInst == newSubItem.MeParInst);
				if (mainItem != newSubItem)
				{

					//  Add widget to existing item, but rename name first
					if (mainItem.SubControls == null)
						mainItem.SubControls = new List<ComControlBase>();
					mainItem.SubControls.Add(newSubItem);
					newSubItem.MainControl = mainItem;

				}
			}
			//  Finally: Rename - if name startswith "/" that means no sibling framework is attached to the name, so remove it. otherwise add menu name to name to ensure uniqueness
			foreach (ComControlBase mainItem in MainComControls.Where(mainItem => mainItem.ParName.Length > 0))
			{
				if (mainItem.ParName[0] == '/')
					mainItem.ParName = mainItem.ParName.Remove(0, 1);
				else
					mainItem.ParName = mainItem.ParentWindow.Title + " / " + mainItem.ParName;
        
				//  if shortname is empty, then use longname after its last '/' (all of it without one)
				if (string.IsNullOrWhiteSpace(mainItem.ParShortName))
					mainItem.ParShortName = mainItem.ParName.Substring(mainItem.ParName.LastIndexOf('/') + 1).TrimStart();
			}
			//  register funktion for handling updates of siblings
			foreach (ComControlBase item in allComControlBaseElements)
			{
				// Main controls subscribe too, so an edit on either side reaches the whole group.
				item.RaiseUpdateSiblings += HandleUpdateSiblings;
			}

			//  make all property subscriptions
			foreach (ComControlBase mainControl in MainComControls)
			{
				if (mainControl.SubControls != null)
					foreach (ComControlBase subControl in mainControl.SubControls)
					{
						subControl.RegisterNotifyPropertyBinders(mainControl, subControl);
					}
			}

			foreach (ComControlBase item in MainComControls)
			{
				// Runs only after all links and binders exist, so values set during initialization
				// reach the siblings.
				item.InitializeGraphicalElements();
			}
		}
	  
		//  Struct to make an MeParID & Inst combination
		internal class MeParIdAndInst
		{
			public int Id;
			public int Inst;
		}
	}
}
