/*
 * Builds a modal editor for a plan's default lanes, where each lane row pairs a display name with
 * at most one member. The rows are held in laneDrafts, and that list is what the save handler
 * reads. The lambdas in the constructor share laneDrafts and memberChoices by closure, so row
 * creation, renumbering and every button see the current state. Rows start from the plan's saved
 * lane definitions, or from one default lane when there are none. Save rebuilds LaneDefinitions
 * and Members from the rows, optionally clears the per-day assignments, and hands the plan to the
 * store.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brarivo.Core;

namespace Brarivo.App;

public sealed class ActionPlanLaneDialog : Window
{
    public ActionPlanLaneDialog(MainWindow owner, ActionPlan plan)
    {
        Owner = owner;
        Title = "基本メンバー・レーン設定（計画全体）";
        Width = 560;
        Height = 580;
        MinHeight = 440;
        MinWidth = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = (Brush)new BrushConverter().ConvertFromString("#FCFAF5")!;

        DockPanel root = new() { Margin = new Thickness(20, 16, 20, 16) };

        // --- アクションボタン（最下部固定） ---
        DockPanel actionPanel = new() { Margin = new Thickness(0, 14, 0, 0) };
        // The button bar is docked to the bottom before the scroll viewer is added, so Save and
        // Cancel stay visible; the scroll viewer, added last, fills the rest because a DockPanel's
        // last child fills by default.
        DockPanel.SetDock(actionPanel, Dock.Bottom);

        Button cancel = new()
        {
            Content = "キャンセル",
            Style = (Style)Application.Current.FindResource("Secondary"),
            Width = 96,
            Height = 32
        };
        // Setting DialogResult closes the dialog and reports false to the caller, leaving the plan
        // untouched.
        cancel.Click += (_, _) => DialogResult = false;

        Button ok = new()
        {
            Content = "保存",
            Style = (Style)Application.Current.FindResource("Primary"),
            Width = 96,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true
        };

        actionPanel.Children.Add(ok);
        actionPanel.Children.Add(cancel);
        root.Children.Add(actionPanel);

        // --- メインスクロールエリア ---
        ScrollViewer mainScroll = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        StackPanel stack = new() { Margin = new Thickness(0, 0, 10, 0) };

        stack.Children.Add(new TextBlock
        {
            Text = "基本メンバー・レーン設定: " + plan.Title,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 6)
        });

        stack.Children.Add(new TextBlock
        {
            Text = "計画表全体（全日程）で表示する基本のレーン（スロット）構成を設定します。\n日ごとの個別担当者変更がない日は、ここで設定した構成で日程表が表示されます。",
            FontSize = 11,
            Foreground = (Brush)new BrushConverter().ConvertFromString("#5A6760")!,
            Margin = new Thickness(0, 0, 0, 14),
            TextWrapping = TextWrapping.Wrap
        });

        // レーン編集パネル群
        StackPanel laneRowsStack = new() { Margin = new Thickness(0, 0, 0, 10) };

        // 状態管理（参照を保持するリスト）
        List<Choice<Guid?>> memberChoices = new()
        {
            new Choice<Guid?>(null, "(メンバー未選択)")
        };
        // The offered members are the non-archived ones plus any archived member already on the
        // plan, so an existing assignment stays selectable; the null entry at index 0 stands for
        // no member.
        foreach (var m in owner.Store.Data.Members.Where(m => !m.IsArchived || plan.Members.Contains(m.Id)))
        {
            memberChoices.Add(new Choice<Guid?>(m.Id, m.Name));
        }

        // Each draft holds direct references to one row's controls, and list order is lane order
        // on save.
        List<(TextBox NameBox, ComboBox MemberCombo, Border RowEditor)> laneDrafts = new();

        // 担当者を登録し、選択肢を再構築する
        Button registerBtn = new()
        {
            Content = "担当者を入力して登録...",
            Margin = new Thickness(0, 0, 0, 10)
        };
        registerBtn.Click += (_, _) =>
        {
            // Nothing changes unless the member input dialog returns at least one entry.
            if (MemberInput.Show(owner, owner.Store, null).Count == 0) return;

            // A new list replaces the captured variable, so rows created later and the autofill
            // check read the new choices; existing combos are rebound by hand below.
            memberChoices = new List<Choice<Guid?>>
            {
                new Choice<Guid?>(null, "(メンバー未選択)")
            };
            foreach (var member in owner.Store.Data.Members.Where(x => !x.IsArchived || plan.Members.Contains(x.Id)))
            {
                memberChoices.Add(new Choice<Guid?>(member.Id, member.Name));
            }

            foreach (var draft in laneDrafts)
            {
                Choice<Guid?>? selected = draft.MemberCombo.SelectedItem as Choice<Guid?>;
                draft.MemberCombo.ItemsSource = memberChoices;
                // The selection is carried over by member Id rather than by object, because the
                // new list holds new Choice instances; a null selection maps back to the null
                // entry.
                draft.MemberCombo.SelectedItem = memberChoices.FirstOrDefault(c => c.Value == selected?.Value);
            }
        };
        stack.Children.Add(registerBtn);

        Action refreshNumbers = () =>
        {
            // The panel is rebuilt from laneDrafts each time, so display order and the 1-based
            // labels follow list order after a removal; the label is found as the grid's first
            // child, which the row builder guarantees.
            laneRowsStack.Children.Clear();
            for (int i = 0; i < laneDrafts.Count; i++)
            {
                var draft = laneDrafts[i];
                if (draft.RowEditor.Child is Grid gr && gr.Children[0] is TextBlock tb)
                {
                    tb.Text = $"レーン {i + 1}:";
                }
                laneRowsStack.Children.Add(draft.RowEditor);
            }
        };

        // Builds one row with a label, member combo, name box and remove button, added to the grid
        // in that order, so callers fetch the combo at child index 1 and the name box at index 2.
        Func<string?, Guid?, Border> createLaneRow = (initialName, initialMemberId) =>
        {
            Border border = new()
            {
                Background = (Brush)new BrushConverter().ConvertFromString("#F5F2E9")!,
                BorderBrush = (Brush)new BrushConverter().ConvertFromString("#DDD8CB")!,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 8)
            };

            Grid g = new();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock lbl = new()
            {
                Text = "レーン: ",
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(lbl, 0);

            ComboBox memberCombo = new() { Height = 28, DisplayMemberPath = "Name", Margin = new Thickness(0, 0, 8, 0) };
            memberCombo.ItemsSource = memberChoices;
            // An Id that is not among the choices, such as an archived member no longer on the
            // plan, falls back to the no-member entry.
            memberCombo.SelectedItem = memberChoices.FirstOrDefault(c => c.Value == initialMemberId) ?? memberChoices[0];
            Grid.SetColumn(memberCombo, 1);

            TextBox nameBox = new() { Text = initialName, Height = 28, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(nameBox, 2);

            // 担当メンバー一覧と連動してオートフィル
            memberCombo.SelectionChanged += (_, _) =>
            {
                if (memberCombo.SelectedItem is Choice<Guid?> c && c.Value.HasValue)
                {
                    // The name is overwritten only when it is blank or still equals some member's
                    // name, so a lane name the user typed survives a member change; picking the
                    // no-member entry leaves the name alone.
                    if (string.IsNullOrWhiteSpace(nameBox.Text) || memberChoices.Any(mc => mc.Name == nameBox.Text.Trim()))
                    {
                        nameBox.Text = c.Name;
                    }
                }
            };

            Button removeBtn = new()
            {
                Content = "✕",
                Width = 26,
                Height = 26,
                Padding = new Thickness(0),
                ToolTip = "このレーンを削除"
            };
            removeBtn.Click += (_, _) =>
            {
                // The last remaining row cannot be removed, so this button never empties the list.
                if (laneDrafts.Count <= 1)
                {
                    Dialogs.Show(this, "少なくとも1つのレーンが必要です。", "Brarivo", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The row is matched by its TextBox reference; with no match, FirstOrDefault
                // yields a default tuple whose RowEditor is null, and the check below skips it.
                var draft = laneDrafts.FirstOrDefault(d => d.NameBox == nameBox);
                if (draft.RowEditor != null)
                {
                    laneDrafts.Remove(draft);
                    refreshNumbers();
                }
            };
            Grid.SetColumn(removeBtn, 3);

            g.Children.Add(lbl);
            g.Children.Add(memberCombo);
            g.Children.Add(nameBox);
            g.Children.Add(removeBtn);
            border.Child = g;

            return border;
        };

        // 既存のレーン定義を読み込む
        List<LaneDefinition> srcLanes = plan.LaneDefinitions.Count > 0
            ? plan.LaneDefinitions
            : new List<LaneDefinition> { new LaneDefinition { DisplayName = "通常", ShortName = "1" } };

        foreach (LaneDefinition lane in srcLanes)
        {
            // Only a lane's first member is loaded, because a row holds a single member.
            Guid? starterMemberId = lane.MemberIds.Count > 0 ? lane.MemberIds[0] : null;
            Border row = createLaneRow(lane.DisplayName, starterMemberId);
            Grid gr = (Grid)row.Child;
            // Indexes 1 and 2 depend on the child order set when the row was built.
            ComboBox memberCombo = (ComboBox)gr.Children[1];
            TextBox nameBox = (TextBox)gr.Children[2];
            laneDrafts.Add((nameBox, memberCombo, row));
        }

        // Places the loaded rows into the panel and numbers them before the panel itself is added
        // below.
        refreshNumbers();

        // --- レーン構成 ---
        stack.Children.Add(new TextBlock
        {
            Text = "レーン構成（スロット順）",
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 6)
        });
        stack.Children.Add(laneRowsStack);

        Button addLaneBtn = new()
        {
            Content = "＋ 新しいレーン（スロット）を追加",
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 0, 12, 0),
            Margin = new Thickness(0, 0, 0, 16)
        };
        addLaneBtn.Click += (_, _) =>
        {
            // Six rows is the limit here, so a seventh add only shows a notice.
            if (laneDrafts.Count >= 6)
            {
                Dialogs.Show(this, "レーン数は最大6つまで推奨されています。", "Brarivo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            int nextIdx = laneDrafts.Count + 1;
            // Example: with active members A, B and C, and rows already set to A and C, the new
            // row gets B and B's name; when every active member is taken, the row is named "レーン n"
            // with n = current count + 1 and has no member.
            var usedMemberIds = laneDrafts.Select(d => ((Choice<Guid?>?)d.MemberCombo.SelectedItem)?.Value).Where(id => id.HasValue).ToHashSet();
            Member? unusedMember = owner.Store.Data.Members.FirstOrDefault(m => !m.IsArchived && !usedMemberIds.Contains(m.Id));
            Border newRow = createLaneRow(unusedMember?.Name ?? $"レーン {nextIdx}", unusedMember?.Id);
            Grid gr = (Grid)newRow.Child;
            ComboBox cb = (ComboBox)gr.Children[1];
            TextBox nb = (TextBox)gr.Children[2];
            laneDrafts.Add((nb, cb, newRow));
            refreshNumbers();
        };
        stack.Children.Add(addLaneBtn);

        // 一括リセットチェックボックス
        CheckBox resetCheck = new()
        {
            Content = "日ごとの個別担当者変更（カスタム割り当て）をすべてリセットし、基本設定に統一する",
            Margin = new Thickness(0, 0, 0, 14),
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(resetCheck);

        // 保存ボタン押下時の処理
        ok.Click += (_, _) =>
        {
            if (laneDrafts.Count == 0) return;

            List<LaneDefinition> updatedLanes = new();
            HashSet<Guid> newPlanMembers = new();

            for (int i = 0; i < laneDrafts.Count; i++)
            {
                var draft = laneDrafts[i];
                string name = draft.NameBox.Text.Trim();
                // A blank name falls back to the row's 1-based position, so the third row becomes
                // "レーン 3".
                if (string.IsNullOrWhiteSpace(name)) name = $"レーン {i + 1}";

                Choice<Guid?>? choice = (Choice<Guid?>?)draft.MemberCombo.SelectedItem;
                Guid? memberId = choice?.Value;

                LaneDefinition laneDef = new()
                {
                    DisplayName = name,
                    ShortName = name.Length <= 4 ? name : name.Substring(0, 4),
                    MemberIds = memberId.HasValue ? new List<Guid> { memberId.Value } : new List<Guid>(),
                    Color = "#357C80"
                };

                if (memberId.HasValue)
                {
                    // Members are gathered in a set, so a member picked in two lanes appears once
                    // in plan.Members.
                    newPlanMembers.Add(memberId.Value);
                    // Optionally use the member's color
                    Member? mem = owner.Store.Data.Members.FirstOrDefault(x => x.Id == memberId.Value);
                    // A lane takes its member's color when that color is non-empty; otherwise the
                    // fixed default set above stays.
                    if (mem != null && !string.IsNullOrEmpty(mem.Color))
                    {
                        laneDef.Color = mem.Color;
                    }
                }

                updatedLanes.Add(laneDef);
            }

            // Both lists are replaced wholesale, so a plan member not chosen in any lane is
            // dropped from plan.Members.
            plan.LaneDefinitions = updatedLanes;
            plan.Members = newPlanMembers.ToList();

            // 日ごとの個別割り当てを一括リセットする
            if (resetCheck.IsChecked == true)
            {
                // Per-day assignments are cleared only when the box is checked; otherwise they are
                // kept as they are.
                plan.DayLaneAssignments.Clear();
            }

            // The plan object passed in is changed in place before the store is called, so the
            // caller's reference already holds the edits.
            owner.Store.UpdateActionPlan(plan);
            DialogResult = true;
        };

        // 最終コンテンツの組み立て
        mainScroll.Content = stack;
        root.Children.Add(mainScroll);
        Content = root;
    }
}
