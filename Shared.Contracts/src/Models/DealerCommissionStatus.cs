namespace Shared.Contracts.Models;

/// <summary>
/// Bayi komisyon durumu.
/// </summary>
public enum DealerCommissionStatus
{
    /// <summary>Ödeme başarılı, henüz onaylanmadı (7 gün iade süresi içinde).</summary>
    Pending = 0,

    /// <summary>Onaylandı (7 gün geçti, iade yok).</summary>
    Approved = 1,

    /// <summary>Bayilere ödendi (admin tarafından manuel olarak işaretlendi).</summary>
    Paid = 2,

    /// <summary>İptal edildi (iade, chargeback vb.).</summary>
    Cancelled = 3
}
