/*
 * Event handlers that connect the explorer list, the tab strip and the window lifecycle to the
 * rest of this partial window class. Changes to the explorer collection schedule a filter, and the
 * filter timer's tick applies it. Selection changes refresh either the command states or the AI
 * context. Closing saves the open tabs, and the closed event unsubscribes the license handler.
 */
using System;
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using BririFen.Infrastructure;
using BririFen.Services;
using BririFen.Services.Ai;
using BririFen.Views;
using BririFen.ViewModels;
using AvaloniaEdit;

namespace BririFen
{
    /// <summary>
    /// Ribbon 主窗口：左侧数据库/集合资源管理器 + 右侧多标签工作区 + 底部状态条。
    /// </summary>
    public partial class MainWindow : Window, IShell
    {
        private void Explorer_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => ScheduleFilterResult();

        private void FilterTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping first makes each tick filter only once, until something schedules the timer
            // again.
            _filterTimer.Stop();
            ApplyFilter();
        }

        private void ExplorerList_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            _pointerNode = UiHelpers.RowItem<ExplorerNode>(e);
        }

        private void ExplorerList_SelectionChanged(object? sender, SelectionChangedEventArgs e) => UpdateCommandStates();

        private void Tabs_SelectionChanged(object? sender, SelectionChangedEventArgs e) => UpdateAiContext();

        /// <summary>切到某个标签时把它滚进可视区。</summary>
        private void Tabs_BringSelectedIntoView(object? sender, SelectionChangedEventArgs e)
        {
            // Selection-changed events bubble up from nested controls, so only events raised by
            // the Tabs control itself are handled here.
            if (!ReferenceEquals(e.Source, Tabs)) return;
            if (Tabs.SelectedItem is not TabItem tab) return;
            // Posting at Loaded priority lets the tab finish layout before it is scrolled into
            // view.
            Dispatcher.UIThread.Post(() => tab.BringIntoView(), DispatcherPriority.Loaded);
        }

        /// <summary>关窗时把标签状态写盘。</summary>
        private void Window_Closing(object? sender, WindowClosingEventArgs e) => SaveOpenTabs();

        private void PostRememberSshHostKey(string host, int port, string fingerprint)
        {
            // Posting onto the UI thread lets this be called from any thread.
            Dispatcher.UIThread.Post(
                () => RememberSshHostKeyAsync(host, port, fingerprint));
        }

        private AiSettings AiSettings() => _repository.Settings.Ai;

        private void Window_Closed(object? sender, EventArgs e)
        {
            // Detaches from the static event so the closed window is no longer referenced or
            // called.
            AppLicense.Changed -= ShowLicense;
        }

        internal static MenuItem CreateMenuItem(string text, Action action)
        {
            var mi = new MenuItem { Header = text };
            mi.Click += (_, _) => action();
            return mi;
        }
    }
}
