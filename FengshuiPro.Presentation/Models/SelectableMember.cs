/*
 * Wraps a customer list item as a selectable display row, exposing its name and a combined
 * birth-date and gender label.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FortuneKit.Application.Customers;
using FortuneKit.Presentation.Models;

namespace FengshuiPro.Presentation.Models;

/// <summary>メンバー選択付きの顧客行。</summary>
public sealed partial class SelectableMember : ObservableObject
{
    /// <summary>
    /// The toolkit generates a notifying IsSelected property from this field.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public SelectableMember(CustomerListItem customer)
    {
        Customer = customer;
    }

    public CustomerListItem Customer { get; }

    public string DisplayName => Customer.DisplayName;

    public string BirthLabel => $"{Customer.BirthDate:yyyy/MM/dd}・{Customer.GenderLabel}";
}
