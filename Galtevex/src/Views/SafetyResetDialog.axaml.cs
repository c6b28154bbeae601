/*
 * Builds and shows a modal confirmation window that summarizes a reset plan before it runs. Show
 * fills the headline, message and button labels from localized strings chosen by the plan's kind.
 * It reveals the details list only when the plan has entries, then returns the dialog's task. The
 * confirm and cancel handlers close the window with true or false, which completes that task.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Galtevex.ViewModels;

namespace Galtevex.Views;

/// <summary>
/// 「一鍵重置」前置摘要確認窗（custom-message 模態）：標頭 + 多行說明 + 可選可折疊明細表 +
/// 確認/取消雙鈕。
/// <para>
/// 標題/副標依摘要種類變化（<see cref="SafetyPlanKind"/>）；Escape/取消鈕綁取消，
/// 「確認」鈕於 <see cref="SafetyPlanKind.NoStages"/> 時隱藏，只剩「好」一鈕。
/// </para>
/// </summary>
public partial class SafetyResetDialog : Window
{
    public SafetyResetDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Looks up a localized string by key through the shared localizer instance.
    /// </summary>
    private static string L(string key) => Localization.Localizer.Instance[key];

    /// <summary>
    /// Any level other than the three named ones is shown as a dash.
    /// </summary>
    private static string Label(HardnessLevel level) => level switch
    {
        HardnessLevel.Comfort => L("SoftCrop_Soft"),
        HardnessLevel.Balanced => L("SoftCrop_Medium"),
        HardnessLevel.Sport => L("SoftCrop_Hard"),
        _ => "—",
    };

    /// <summary>
    /// 顯示重置摘要確認窗；回傳 true = 使用者確認執行（intent = <see cref="SafetyPlan.Target"/>），
    /// false = 取消。
    /// </summary>
    public static Task<bool> Show(Window owner, SafetyPlan plan)
    {
        var win = new SafetyResetDialog();
        var targetLabel = Label(plan.Target);
        switch (plan.Kind)
        {
            // Confirm is hidden, so only the cancel button, relabeled as OK, remains, and this
            // kind can only resolve to false.
            case SafetyPlanKind.NoStages:
                win.Headline.Text = L("Safety_HeadStd");
                win.Message.Text = L("Safety_MsgNone");
                win.ConfirmButton.IsVisible = false;
                win.CancelButton.Content = L("Common_Ok");
                break;
            case SafetyPlanKind.AlreadyTarget:
                win.Headline.Text = L("Safety_HeadStd");
                // The placeholder order matters to the resource strings: total count comes first,
                // then the target label.
                win.Message.Text = string.Format(L("Safety_MsgAlready"), plan.TotalCount, targetLabel);
                win.ConfirmButton.Content = L("Safety_Apply");
                break;
            case SafetyPlanKind.UniformOther:
                win.Headline.Text = L("Safety_HeadStd");
                // The arguments are the current label, then the target label, then the number of
                // changes.
                win.Message.Text = string.Format(L("Safety_MsgSwitch"), Label(plan.Current), targetLabel, plan.ChangeCount);
                win.ConfirmButton.Content = L("Safety_Switch");
                break;
            case SafetyPlanKind.Custom:
                win.Headline.Text = L("Safety_HeadWarn");
                win.Message.Text = string.Format(L("Safety_MsgCustom"), targetLabel, plan.ChangeCount, plan.TotalCount);
                win.ConfirmButton.Content = L("Safety_Overwrite");
                break;
        }
        // An empty details list leaves the expander hidden; with 3 entries, 3 is formatted into
        // its header.
        if (plan.Details.Count > 0)
        {
            win.DetailsExpander.IsVisible = true;
            win.DetailsExpander.Header = string.Format(L("Safety_Details"), plan.Details.Count);
            win.DetailsList.ItemsSource = plan.Details;
        }
        // The awaited bool is the value passed to Close by OnConfirm or OnCancel.
        return win.ShowDialog<bool>(owner);
    }

    private void OnConfirm(object? sender, RoutedEventArgs e) => Close(true);

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
