/*
 * Shows past exercise sets in a list, wraps each in a DecoratedExerciseSet tagged by workout
 * session, and colors the rows the user selects. Setting ExerciseSets rebuilds InternalSets and
 * listens for later additions. DisplayedExerciseSets is the default view over InternalSets and can
 * be filtered down to the selected rows. Each selection change updates SelectedItems, then
 * ApplyColorsToSets gives the oldest selected set a gray pair and cycles the others through
 * BrushPool. Colors are written onto generated ListViewItem containers, so ColorAllSelectedItems
 * reapplies them whenever the item container generator finishes producing containers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Galroza.Controls.GraphContainer;
using Galroza.Data.Domain;
using Galroza.Util.Exceptions;
using Galroza.Util.Wpf.VisualTreeLinq;
using Galroza.ViewModels;
using Galroza.ViewModels.Proxy;
using NHibernate.Util;
using Brushes = System.Windows.Media.Brushes;

namespace Galroza.AppControls
{
	public partial class DashboardPastExerciseList
	{
		/// <summary>
		/// Each instance gets its own SelectedItems collection and BrushPool as local values rather
		/// than sharing a registered default.
		/// </summary>
		public DashboardPastExerciseList()
		{
			InitializeComponent();

			SelectedItems = new ObservableCollection<ColoredExerciseSet>();
			BrushPool = new BrushPool();

			ExerciseSetList.ItemContainerGenerator.StatusChanged += ItemContainerGeneratorOnStatusChanged;

			InternalSets = new ObservableCollection<DecoratedExerciseSet>();
		}

        #region ParentViewModel Dependency Property

		/// <summary>
		/// The callback pushes every new view model into the Data of the DashboardProxy resource
		/// keyed "Proxy", so this control's resources must contain that key with that type.
		/// </summary>
		public static readonly DependencyProperty ParentViewModelProperty =
			DependencyProperty.Register("ParentViewModel", typeof(DashboardViewModel), typeof(DashboardPastExerciseList), 
				new PropertyMetadata(default(DashboardViewModel), (o, args) => (
					(DashboardProxy)((DashboardPastExerciseList)o).Resources["Proxy"]).Data = (DashboardViewModel) args.NewValue));

		public DashboardViewModel ParentViewModel
		{
			get { return (DashboardViewModel)GetValue(ParentViewModelProperty); }
			set { SetValue(ParentViewModelProperty, value); }
		}

        #endregion
        #region SelectedItems Dependency Property

		/// <summary>
		/// One ColoredExerciseSet per selected row, pairing the DecoratedExerciseSet with the
		/// brushes it was last colored with.
		/// </summary>
		public static readonly DependencyProperty SelectedItemsProperty =
			DependencyProperty.Register("SelectedItems", typeof(ObservableCollection<ColoredExerciseSet>), typeof(DashboardPastExerciseList), 
				new PropertyMetadata(default(ObservableCollection<ColoredExerciseSet>)));

		public ObservableCollection<ColoredExerciseSet> SelectedItems
		{
			get { return (ObservableCollection<ColoredExerciseSet>)GetValue(SelectedItemsProperty); }
			set { SetValue(SelectedItemsProperty, value); }
		}
        
        #endregion

		/// <summary>
		/// Assigned by OnExerciseSetsChanged and null until ExerciseSets first changes;
		/// ShowOnlySelected installs its filter on this view.
		/// </summary>
		public static readonly DependencyProperty DisplayedExerciseSetsProperty =
			DependencyProperty.Register("DisplayedExerciseSets", typeof(ICollectionView), typeof(DashboardPastExerciseList),
				new PropertyMetadata(default(ICollectionView)));

		public ICollectionView DisplayedExerciseSets
		{
			get { return (ICollectionView)GetValue(DisplayedExerciseSetsProperty); }
			set { SetValue(DisplayedExerciseSetsProperty, value); }
		}

        #region ExerciseSets Dependency Property
        /// <summary>
        /// Wrapped sets in the order they arrived, each with the alternation index computed when it
        /// was added; this is the source the list shows.
        /// </summary>
        private ObservableCollection<DecoratedExerciseSet> InternalSets { get; set; }
		/// <summary>
		/// Date of the set that opened the current session; null means the next added set opens a
		/// new one.
		/// </summary>
		private DateTime? CurrentSessionTime { get; set; }
		private int CurrentAlternationIndex { get; set; }

		public static readonly DependencyProperty ExerciseSetsProperty =
			DependencyProperty.Register("ExerciseSets", typeof(ObservableCollection<ExerciseSet>), typeof(DashboardPastExerciseList),
				new PropertyMetadata(default(ObservableCollection<ExerciseSet>), ExerciseSetsPropertyChanged));

		public ObservableCollection<ExerciseSet> ExerciseSets
		{
			get { return (ObservableCollection<ExerciseSet>)GetValue(ExerciseSetsProperty); }
			set { SetValue(ExerciseSetsProperty, value); }
		}

		private static void ExerciseSetsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var listControl = (DashboardPastExerciseList)d;

			var oldSets = (ObservableCollection<ExerciseSet>) e.OldValue;
			var newSets = (ObservableCollection<ExerciseSet>) e.NewValue;

			listControl.OnExerciseSetsChanged(oldSets, newSets);
		}

		/// <summary>
		/// Unhooks the previous collection first so its later additions stop reaching InternalSets,
		/// and clears CurrentSessionTime so session grouping restarts with the first set of the new
		/// collection.
		/// </summary>
		private void OnExerciseSetsChanged(ObservableCollection<ExerciseSet> previousSets, ObservableCollection<ExerciseSet> newSets)
		{
			if(previousSets != null)
			{
				previousSets.CollectionChanged -= ExerciseSetsCollectionChanged;
			}

			InternalSets.Clear();
			CurrentSessionTime = null;

			if(newSets != null)
			{
				newSets.CollectionChanged += ExerciseSetsCollectionChanged;
				FillInternalSets(newSets);
			}

			// Reassigned even when newSets is null, so the list still has a view over the emptied
			// InternalSets.
			DisplayedExerciseSets = CollectionViewSource.GetDefaultView(InternalSets);
		}

		/// <summary>
		/// Added items are wrapped and appended to the end of InternalSets in the order given,
		/// whatever index they were inserted at. Reset empties InternalSets and restarts session
		/// grouping. Any other action, such as Remove, Replace or Move, throws
		/// ShouldNeverHappenException.
		/// </summary>
		private void ExerciseSetsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			switch(e.Action)
			{
				case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
					foreach(ExerciseSet set in e.NewItems.Cast<ExerciseSet>())
					{
						HandleAddedExerciseSet(set);
					}
					break;
				case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
					InternalSets.Clear();
					CurrentSessionTime = null;
					break;
                default:
                    throw new ShouldNeverHappenException(
                        String.Format("Was not expecting a {0} to occur on ExerciseSets", e.Action));
			}
        }

		private void FillInternalSets(ObservableCollection<ExerciseSet> sets)
		{
			foreach(ExerciseSet set in sets)
			{
				HandleAddedExerciseSet(set);
			}
		}

		/// <summary>
		/// Grouping works when sets arrive newest first. A set more than two hours older than the
		/// session start gets index 1 and opens a new session; every other set gets 0. Example:
		/// start 18:00; a set at 17:00 is 1 h older and gets 0; a set at 15:30 is 2.5 h older, gets
		/// 1 and moves the start to 15:30; a set at 15:00 then gets 0. Exactly two hours stays in
		/// the session, and the first set after a clear differs by zero.
		/// </summary>
		private void HandleAddedExerciseSet(ExerciseSet set)
		{
			if(CurrentSessionTime == null)
			{
				CurrentSessionTime = set.ExerciseDate;
			}

			if(CurrentSessionTime - set.ExerciseDate > TimeSpan.FromHours(2))
			{
				CurrentAlternationIndex = 1;
				CurrentSessionTime = set.ExerciseDate;
			}
			else
			{
				CurrentAlternationIndex = 0;
			}
            InternalSets.Add(new DecoratedExerciseSet(set, CurrentAlternationIndex));
		}
        #endregion
        #region BrushPool Dependency Property

		/// <summary>
		/// Supplies DarkBrush for text and the ActualBrushes list of pairs that ApplyColorsToSets
		/// cycles through.
		/// </summary>
		public static readonly DependencyProperty BrushPoolProperty =
			DependencyProperty.Register("BrushPool", typeof(BrushPool), typeof(DashboardPastExerciseList), new PropertyMetadata(default(BrushPool)));

		private BrushPool BrushPool
		{
			get { return (BrushPool)GetValue(BrushPoolProperty); }
			set { SetValue(BrushPoolProperty, value); }
		}

        #endregion

        #region OldestSet Dependency Property

		/// <summary>
		/// Set by ApplyColorsToSets to the earliest-dated selected set when two or more are
		/// selected, and to null otherwise.
		/// </summary>
		public static readonly DependencyProperty OldestSetProperty =
			DependencyProperty.Register("OldestSet", typeof(DecoratedExerciseSet), typeof(DashboardPastExerciseList), 
				new PropertyMetadata(default(DecoratedExerciseSet)));

		public DecoratedExerciseSet OldestSet
		{
			get { return (DecoratedExerciseSet)GetValue(OldestSetProperty); }
			set { SetValue(OldestSetProperty, value); }
		}
        
        #endregion

        #region NumSelectedItems Dependency Property

		public static readonly DependencyProperty NumSelectedItemsProperty =
			DependencyProperty.Register("NumSelectedItems", typeof(int), typeof(DashboardPastExerciseList), new PropertyMetadata(default(int)));

		public int NumSelectedItems
		{
			get { return (int)GetValue(NumSelectedItemsProperty); }
			set { SetValue(NumSelectedItemsProperty, value); }
		}
        
        #endregion

        #region ShowOnlySelected Dependency Property

		public static readonly DependencyProperty ShowOnlySelectedProperty =
			DependencyProperty.Register("ShowOnlySelected", typeof(bool), typeof(DashboardPastExerciseList), 
				new PropertyMetadata(default(bool), ShowOnlySelectedChangedCallback));

		/// <summary>
		/// DisplayedExerciseSets must already hold a view, which happens the first time
		/// ExerciseSets changes. The refresh evaluates every row against SelectedItems as it stands
		/// at this moment.
		/// </summary>
		private static void ShowOnlySelectedChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var pastExerciseList = (DashboardPastExerciseList) d;
			if((bool)e.NewValue)
			{
				pastExerciseList.DisplayedExerciseSets.Filter = (obj) => pastExerciseList.ShowOnlySelectedFilter(obj);
			}
			else
			{
				pastExerciseList.DisplayedExerciseSets.Filter = null;
			}
            pastExerciseList.DisplayedExerciseSets.Refresh();
		}

		/// <summary>
		/// Keeps a row only if some SelectedItems entry wraps this same DecoratedExerciseSet.
		/// </summary>
		private bool ShowOnlySelectedFilter(object obj)
		{
			var set = (DecoratedExerciseSet)obj;
			return SelectedItems.Any(s => s.Set == set);
		}

		public bool ShowOnlySelected
		{
			get { return (bool)GetValue(ShowOnlySelectedProperty); }
			set { SetValue(ShowOnlySelectedProperty, value); }
		}
        
        #endregion

        #region LoadMoreCommand Dependency Property

		public static readonly DependencyProperty LoadMoreCommandProperty =
			DependencyProperty.Register("LoadMoreCommand", typeof(ICommand), typeof(DashboardPastExerciseList), new PropertyMetadata(null));

		public ICommand LoadMoreCommand
		{
			get { return (ICommand)GetValue(LoadMoreCommandProperty); }
			set { SetValue(LoadMoreCommandProperty, value); }
		}
        
        #endregion

		#region ShowingAllExercises Dependency Property

		public static readonly DependencyProperty ShowingAllExercisesProperty =
			DependencyProperty.Register("ShowingAllExercises", typeof(bool), typeof(DashboardPastExerciseList),
				new PropertyMetadata(false));

		public bool ShowingAllExercises
		{
			get { return (bool)GetValue(ShowingAllExercisesProperty); }
			set { SetValue(ShowingAllExercisesProperty, value); }
		}
		#endregion

		/// <summary>
		/// Colors live on the containers, not on the items, so once generation finishes the stored
		/// brush pairs are reapplied to every selected row that has a container.
		/// </summary>
		private void ItemContainerGeneratorOnStatusChanged(object sender, EventArgs e)
		{
			if(ExerciseSetList.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
			{
				ColorAllSelectedItems();
			}
		}

		/// <summary>
		/// New selections enter with a default BrushPair that ApplyColorsToSets replaces at the
		/// end. Deselected rows are reset to a transparent background with dark text, and their
		/// entries are collected first and removed in a second pass. All remaining selections are
		/// then recolored, so a row that stays selected can change color when others are added or
		/// removed.
		/// </summary>
		private void ExerciseSetList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			foreach(DecoratedExerciseSet selectedSet in e.AddedItems.Cast<DecoratedExerciseSet>())
			{
				SelectedItems.Add(new ColoredExerciseSet{BrushPair = default(BrushPair), Set = selectedSet});
			}

			var unselectedColoredSets = new List<ColoredExerciseSet>();

			foreach(DecoratedExerciseSet unSelectedSet in e.RemovedItems.Cast<DecoratedExerciseSet>())
			{
				var checkSet = unSelectedSet;
				var coloredSets = SelectedItems.Where(s => s.Set == checkSet).ToList();

				var container = (ListViewItem)ExerciseSetList.ItemContainerGenerator.ContainerFromItem(unSelectedSet);
				if(container != null)
				{
					ColorListItem(container, Brushes.Transparent, BrushPool.DarkBrush);
				}

				unselectedColoredSets.AddRange(coloredSets);
			}

			foreach(ColoredExerciseSet set in unselectedColoredSets)
			{
				SelectedItems.Remove(set);
			}

			ApplyColorsToSets();
		}

		/// <summary>
		/// Orders selections newest first. With two or more, the last one becomes OldestSet and
		/// goes gray, while the rest take ActualBrushes in turn, wrapping by modulo. Example: with
		/// three pooled pairs and five selections, the oldest is gray and the four newer ones get
		/// pairs 0, 1, 2, 0. A single selection takes pair 0, and one or none clears OldestSet.
		/// </summary>
		private void ApplyColorsToSets()
		{
			var orderedItems = SelectedItems.OrderByDescending(s => s.Set.Set.ExerciseDate).ToList();

			if(orderedItems.Count > 1)
			{
				ColoredExerciseSet oldestColoredSet = orderedItems.Last();
				OldestSet = oldestColoredSet.Set;

				ColorWithGray(oldestColoredSet);

				int inc = 0;
				foreach(ColoredExerciseSet coloredSet in orderedItems.Where(coloredSet => coloredSet != oldestColoredSet))
				{
					var brushPair = BrushPool.ActualBrushes[inc%BrushPool.ActualBrushes.Count];

					ColorWithPooledBrush(coloredSet, brushPair);
					inc++;
				}
			}
			else if(orderedItems.Count == 1)
			{
				var lastSet = orderedItems.Last();
				ColorWithPooledBrush(lastSet, BrushPool.ActualBrushes[0]);
				OldestSet = null;
			}
			else
			{
				OldestSet = null;
			}

			NumSelectedItems = SelectedItems.Count;
		}

		/// <summary>
		/// A fresh gray background pair with the pool's dark text brush is created on every call.
		/// </summary>
		private void ColorWithGray(ColoredExerciseSet coloredSet)
		{
            ColorWithPooledBrush(coloredSet,
                                 new BrushPair(new SolidColorBrush(Colors.Gray), BrushPool.DarkBrush));
		}

		/// <summary>
		/// The pair is stored on the entry even when the row has no container yet, so
		/// ColorAllSelectedItems can apply it once one is generated.
		/// </summary>
		private void ColorWithPooledBrush(ColoredExerciseSet coloredSet, BrushPair newBrushPair)
		{
			coloredSet.BrushPair = newBrushPair;
			var container = (ListViewItem) ExerciseSetList.ItemContainerGenerator.ContainerFromItem(coloredSet.Set);
			if(container != null)
			{
				ColorListItem(container, newBrushPair.BackgroundBrush, newBrushPair.ForegroundBrush);
			}
		}

		/// <summary>
		/// Background goes on the container. Foreground is set as a local value on every descendant
		/// TextBlock in the visual tree, except those inside a PercentageDifferenceItem, which keep
		/// their own color.
		/// </summary>
		private void ColorListItem(ListViewItem listViewItem, Brush backgroundBrush, Brush foregroundBrush)
		{
			listViewItem.Background = backgroundBrush;
			listViewItem.Descendants().OfType<TextBlock>().ForEach(b =>
			{
				if(!b.Ancestors<Galroza.Controls.PercentageDifferenceItem>().Any())
				{
					b.SetValue(TextBlock.ForegroundProperty, foregroundBrush);
				}
			});
		}

		/// <summary>
		/// Containers whose background is already the stored brush object are skipped, so rows that
		/// are already colored are not walked again.
		/// </summary>
		private void ColorAllSelectedItems()
		{
			foreach(ColoredExerciseSet set in SelectedItems)
			{
				var container = (ListViewItem)ExerciseSetList.ItemContainerGenerator.ContainerFromItem(set.Set);
				if(container != null)
				{
					if(container.Background != set.BrushPair.BackgroundBrush)
					{
						ColorListItem(container, set.BrushPair.BackgroundBrush, set.BrushPair.ForegroundBrush);
					}
				}
			}
		}
	}
}
