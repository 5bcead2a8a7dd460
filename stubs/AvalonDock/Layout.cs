// Stand-in for AvalonDock's layout model: a real tree of panels, panes and anchorables; hidden anchorables sit
// directly under LayoutRoot, floating ones in a pane directly under LayoutRoot.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace AvalonDock.Layout
{
    public abstract class LayoutElement
    {
        public LayoutGroup Parent { get; internal set; }

        internal LayoutRoot Root
        {
            get
            {
                LayoutElement element = this;
                while (element.Parent != null)
                {
                    element = element.Parent;
                }
                return element as LayoutRoot;
            }
        }

        public virtual IEnumerable<LayoutElement> Descendents()
        {
            yield break;
        }
    }

    public abstract class LayoutGroup : LayoutElement
    {
        internal abstract IList Items { get; }

        public void RemoveChild(LayoutElement child)
        {
            Items.Remove(child);
        }

        public void ReplaceChild(LayoutElement oldChild, LayoutElement newChild)
        {
            Items[Items.IndexOf(oldChild)] = newChild;
        }

        public override IEnumerable<LayoutElement> Descendents()
        {
            foreach (LayoutElement child in Items.Cast<LayoutElement>().ToList())
            {
                yield return child;
                foreach (LayoutElement descendent in child.Descendents())
                {
                    yield return descendent;
                }
            }
        }
    }

    [ContentProperty(nameof(Children))]
    public abstract class LayoutGroup<T> : LayoutGroup where T : LayoutElement
    {
        protected LayoutGroup()
        {
            Children = new ChildCollection(this);
        }

        public ObservableCollection<T> Children { get; }

        public GridLength DockWidth { get; set; } = new GridLength(1, GridUnitType.Star);

        public GridLength DockHeight { get; set; } = new GridLength(1, GridUnitType.Star);

        internal override IList Items => Children;

        private sealed class ChildCollection : ObservableCollection<T>
        {
            private readonly LayoutGroup owner;

            public ChildCollection(LayoutGroup owner)
            {
                this.owner = owner;
            }

            protected override void InsertItem(int index, T item)
            {
                item.Parent?.RemoveChild(item);
                base.InsertItem(Math.Min(index, Count), item);
                item.Parent = owner;
            }

            protected override void SetItem(int index, T item)
            {
                this[index].Parent = null;
                item.Parent?.RemoveChild(item);
                base.SetItem(index, item);
                item.Parent = owner;
            }

            protected override void RemoveItem(int index)
            {
                this[index].Parent = null;
                base.RemoveItem(index);
            }

            protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
            {
                base.OnCollectionChanged(e);
                owner.Root?.OnUpdated(owner);
            }

            protected override void ClearItems()
            {
                foreach (T item in this)
                {
                    item.Parent = null;
                }
                base.ClearItems();
            }
        }
    }

    [ContentProperty(nameof(RootPanel))]
    public class LayoutRoot : LayoutGroup<LayoutElement>
    {
        // Raised for the element that changed: a group whose children changed, or an anchorable (DockingManager listens).
        internal event EventHandler<LayoutElement> Updated;

        internal void OnUpdated(LayoutElement element)
        {
            Updated?.Invoke(this, element);
        }

        public LayoutPanel RootPanel
        {
            get { return Children.OfType<LayoutPanel>().FirstOrDefault(); }
            set
            {
                if (RootPanel != null)
                {
                    Children.Remove(RootPanel);
                }
                Children.Insert(0, value);
            }
        }

        // Removes empty panes and panels, except the root panel and panes an anchorable will return to.
        public void CollectGarbage()
        {
            var kept = new HashSet<LayoutElement>(Descendents().OfType<LayoutAnchorable>().Select(a => a.PreviousContainer));
            kept.Add(RootPanel);
            LayoutGroup empty;
            while ((empty = Descendents().OfType<LayoutGroup>().FirstOrDefault(g => g.Items.Count == 0 && !kept.Contains(g))) != null)
            {
                empty.Parent.RemoveChild(empty);
            }
        }
    }

    public class LayoutPanel : LayoutGroup<LayoutElement>
    {
        public Orientation Orientation { get; set; }
    }

    public class LayoutAnchorablePaneGroup : LayoutGroup<LayoutElement>
    {
        public Orientation Orientation { get; set; }
    }

    public class LayoutAnchorablePane : LayoutGroup<LayoutAnchorable>
    {
        public LayoutAnchorablePane()
        {
        }

        public LayoutAnchorablePane(LayoutAnchorable anchorable)
        {
            Children.Add(anchorable);
        }
    }

    [ContentProperty(nameof(Content))]
    public class LayoutAnchorable : LayoutElement
    {
        private string title;
        private object content;
        private bool isActive;

        public string ContentId { get; set; }

        public string Title
        {
            get { return title; }
            set { title = value; Root?.OnUpdated(this); }
        }

        public object Content
        {
            get { return content; }
            set { content = value; Root?.OnUpdated(this); }
        }

        public bool CanClose { get; set; } = true;
        public bool CanHide { get; set; } = true;
        public bool CanAutoHide { get; set; } = true;
        public double FloatingWidth { get; set; }
        public double FloatingHeight { get; set; }
        public double FloatingLeft { get; set; } = double.NaN;
        public double FloatingTop { get; set; } = double.NaN;

        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; Root?.OnUpdated(this); }
        }

        public bool IsAutoHidden { get; private set; }
        public bool IsHidden => Parent is LayoutRoot;
        public bool IsFloating => Parent is LayoutAnchorablePane && Parent.Parent is LayoutRoot;

        // The pane this anchorable goes back to on Show() or Dock().
        internal LayoutAnchorablePane PreviousContainer { get; set; }
        internal int PreviousIndex { get; set; }

        public void Hide()
        {
            LayoutRoot root = Root;
            if (root != null && !IsHidden)
            {
                Leave(root, root);
            }
        }

        public void Show()
        {
            if (IsHidden)
            {
                Return();
            }
        }

        /// <summary>
        /// The real anchorable opens a floating window on Float; here it only moves into a new pane
        /// under LayoutRoot, and no window is shown.
        /// </summary>
        public void Float()
        {
            LayoutRoot root = Root;
            if (root != null && !IsFloating && !IsHidden)
            {
                var pane = new LayoutAnchorablePane();
                root.Children.Add(pane);
                Leave(root, pane);
            }
        }

        public void Dock()
        {
            if (IsFloating)
            {
                Return();
            }
        }

        /// <summary>
        /// Only the flag flips and Updated is raised; the anchorable stays in its pane, while real
        /// AvalonDock moves it to an auto-hide side of the layout.
        /// </summary>
        public void ToggleAutoHide()
        {
            IsAutoHidden = !IsAutoHidden;
            Root?.OnUpdated(this);
        }

        private void Leave(LayoutRoot root, LayoutGroup target)
        {
            PreviousContainer = Parent as LayoutAnchorablePane;
            PreviousIndex = Parent?.Items.IndexOf(this) ?? 0;
            target.Items.Add(this);
            root.CollectGarbage();
        }

        private void Return()
        {
            LayoutRoot root = Root;
            LayoutAnchorablePane pane = PreviousContainer;
            if (pane == null || pane.Root != root)
            {
                pane = new LayoutAnchorablePane();
                root.RootPanel.Children.Add(pane);
            }
            pane.Children.Insert(PreviousIndex, this);
            PreviousContainer = null;
            root.CollectGarbage();
        }
    }
}
