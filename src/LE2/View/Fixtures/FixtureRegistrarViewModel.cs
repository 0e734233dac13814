/*
 * Mirrors a FixtureRegistrar as a dependency object that holds an observable collection of
 * FixtureViewModel, filled with one per registrar fixture at construction. The registrar's add,
 * delete and group-change events are queued onto this object's dispatcher. There the collection is
 * updated first, and this class's matching events are raised afterwards, so listeners see the
 * collection already changed. Deleted fixtures have delete() called on their view models before
 * those view models leave the collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using LE.Model.Fixtures;

namespace LE2.View.Fixtures;

public class FixtureRegistrarViewModel : DependencyObject
  {
    /// <summary>
    /// The collection is a dependency property so bindings see it replaced; the getter casts back
    /// to FastObservableCollection and yields null for any other collection type.
    /// </summary>
    public static readonly DependencyProperty FixturesProperty = DependencyProperty.Register(nameof (Fixtures), typeof (ObservableCollection<FixtureViewModel>), typeof (FixtureRegistrarViewModel));
    private FixtureRegistrar m_registrar;

    static FixtureRegistrarViewModel()
    {
    }

    public FixtureRegistrarViewModel(FixtureRegistrar registrar)
    {
      this.m_registrar = registrar;
      this.m_registrar.OnFixturesAdded += new FixtureRegistrar.OnFixturesAddedHandler(this.m_registrar_OnFixturesAdded);
      this.m_registrar.OnFixturesDeleted += new FixtureRegistrar.OnFixturesDeletedHandler(this.m_registrar_OnFixturesDeleted);
      this.m_registrar.OnFixtureGroupsChange += new FixtureRegistrar.OnFixtureGroupsChangeHandler(this.m_registrar_OnFixtureGroupsChange);
      FastObservableCollection<FixtureViewModel> observableCollection = new FastObservableCollection<FixtureViewModel>();
      // The initial fill adds every existing fixture in one call, passing -1 where later calls
      // pass the item count.
      observableCollection.AddItems(this.m_registrar.Fixtures.Select<Fixture, FixtureViewModel>((Func<Fixture, FixtureViewModel>) (f => new FixtureViewModel(f, this))), -1);
      this.Fixtures = observableCollection;
    }

    public event FixtureRegistrarViewModel.OnFixturesAddedHandler OnFixturesAdded;

    public event FixtureRegistrarViewModel.OnFixturesDeletedHandler OnFixturesDeleted;

    public event FixtureRegistrarViewModel.OnFixtureGroupsChangeHandler OnFixtureGroupsChange;

    public FixtureRegistrar Model => this.m_registrar;

    public int NbFixtures => this.m_registrar.NbFixtures;

    public List<string> FixtureGroups => this.m_registrar.FixtureGroups;

    /// <summary>
    /// Picks one of three strategies by size. If the deleted count equals the collection count,
    /// every view model is deleted and the collection is cleared. Above BatchChangeTreshold, the
    /// survivors are rebuilt through an Id lookup and swapped in with one ReplaceItems. Otherwise
    /// each fixture is found by a linear search. E.g. 1000 view models with 1000 deletions take the
    /// clear path.
    /// </summary>
    private void m_registrar_OnFixturesDeleted(List<Fixture> fixtures)
    {
      this.Dispatcher.BeginInvoke((Delegate) new MethodInvoker((() =>
      {
        // Equal counts are taken to mean every fixture goes; Ids are not compared on this path.
        if (fixtures.Count == this.Fixtures.Count)
        {
          foreach (FixtureViewModel fixture in this.Fixtures)
            fixture.delete();
          this.Fixtures.Clear();
        }
        else if (fixtures.Count > this.Fixtures.BatchChangeTreshold)
        {
          List<FixtureViewModel> fixtureViewModelList = new List<FixtureViewModel>(this.Fixtures.Count);
          // ToDictionary throws on a repeated Id, so this path needs unique Ids in the deleted
          // list.
          Dictionary<string, Fixture> dictionary = ((IEnumerable<Fixture>) fixtures).ToDictionary<Fixture, string>((Func<Fixture, string>) (f => f.Id));
          foreach (FixtureViewModel fixture in this.Fixtures)
          {
            if (dictionary.ContainsKey(fixture.Id))
              fixture.delete();
            else
              fixtureViewModelList.Add(fixture);
          }
          this.Fixtures.ReplaceItems((IEnumerable<FixtureViewModel>) fixtureViewModelList);
        }
        else
        {
          // The query is lazy: delete() runs only when it is enumerated, not when it is built, and
          // fixtures without a view model are skipped.
          IEnumerable<FixtureViewModel> itemsToRemove = fixtures.Select<Fixture, FixtureViewModel>((Func<Fixture, FixtureViewModel>) (f =>
          {
            FixtureViewModel viewModelForFixture = this.findViewModelForFixture(f);
            if (viewModelForFixture == null)
              return (FixtureViewModel) null;
            viewModelForFixture.delete();
            return viewModelForFixture;
          })).Where<FixtureViewModel>((Func<FixtureViewModel, bool>) (f => f != null));
          this.Fixtures.RemoveItems(itemsToRemove, fixtures.Count);
        }
        // Raised only after the collection reflects the deletion.
        this.OnFixturesDeleted?.Invoke(fixtures);
      })), Array.Empty<object>());
    }

    private FixtureViewModel findViewModelForFixture(Fixture fixture)
    {
      foreach (FixtureViewModel viewModel in this.Fixtures)
      {
        // Matches by reference, unlike the Id lookup of the batch path.
        if (viewModel.Fixture == fixture)
          return viewModel;
      }
      return (FixtureViewModel) null;
    }

    private void m_registrar_OnFixtureGroupsChange()
    {
      this.Dispatcher.BeginInvoke((Delegate) new MethodInvoker((() =>
      {
        if (this.OnFixtureGroupsChange == null)
          return;
        this.OnFixtureGroupsChange();
      })), Array.Empty<object>());
    }

    private void m_registrar_OnFixturesAdded(List<Fixture> fixtures)
    {
      // The addition is queued so the collection changes on this object's dispatcher thread.
      this.Dispatcher.BeginInvoke((Delegate) new MethodInvoker((() => this.addFixtures(fixtures))), Array.Empty<object>());
    }

    private void addFixtures(List<Fixture> fixtures)
    {
      // Creates a new view model for each fixture, without checking for ones already present.
      this.Fixtures.AddItems(fixtures.Select<Fixture, FixtureViewModel>((Func<Fixture, FixtureViewModel>) (f => new FixtureViewModel(f, this))), fixtures.Count);
      if (this.OnFixturesAdded == null)
        return;
      // Listeners are told only after the new view models are in the collection.
      this.OnFixturesAdded(fixtures);
    }

    public List<FixtureViewModel> SelectedItems { get; set; } = new List<FixtureViewModel>();

    public FastObservableCollection<FixtureViewModel> Fixtures
    {
      get => this.GetValue(FixtureRegistrarViewModel.FixturesProperty) as FastObservableCollection<FixtureViewModel>;
      set => this.SetValue(FixtureRegistrarViewModel.FixturesProperty, (object) value);
    }

    public delegate void OnFixturesDeletedHandler(List<Fixture> fixtures);

    public delegate void OnFixturesAddedHandler(List<Fixture> fixtures);

    public delegate void OnFixtureGroupsChangeHandler();
  }
