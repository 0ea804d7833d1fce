using System;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Models;

public class DejavooConfig
{
    public string Server { get; set; }
    public DejavooTerminal[] Terminals { get; set; }
}

/// <summary>
/// Модель для хранения информации о примененных платежах.
/// </summary>
public class DejavooPayment : ReactiveObject
{
    /// <summary>
    /// Идентификатор заказа, с которым связан платеж.
    /// </summary>
    [Reactive]
    public Guid OrderId { get; set; }

    /// <summary>
    /// Идентификатор платежа.
    /// </summary>
    [Reactive]
    public Guid PaymentId { get; set; }

    /// <summary>
    /// Последние 4 цифры карты.
    /// </summary>
    [Reactive]
    public string CardLast4 { get; set; }

    /// <summary>
    /// Номер заказа.
    /// </summary>
    [Reactive]
    public int OrderNumber { get; set; }

    /// <summary>
    /// Сумма платежа.
    /// </summary>
    [Reactive]
    public decimal Amount { get; set; }

    /// <summary>
    /// Чаевые.
    /// </summary>
    [Reactive]
    public decimal Tip { get; set; }

    /// <summary>
    /// Выбран ли платеж для возврата/отмены.
    /// </summary>
    [Reactive]
    public bool IsSelect { get; set; }
}

/// <summary>
/// Модель терминала Dejavoo для оплаты картами.
/// </summary>
public class DejavooTerminal : ReactiveObject
{
    /// <summary>
    /// Номер терминала (Terminal Number).
    /// </summary>
    [Reactive]
    public string Tpn { get; set; }

    /// <summary>
    /// Ключ аутентификации терминала.
    /// </summary>
    [Reactive]
    public string AuthKey { get; set; }

    /// <summary>
    /// Является ли данный терминал основным.
    /// </summary>
    [Reactive]
    public bool IsMain { get; set; }

    /// <summary>
    /// Номер мерчанта.
    /// </summary>
    [Reactive]
    public int MerchantNumber { get; set; }

    public DejavooTerminal()
    {
        MerchantNumber = 1;
    }
}

public class DejavooPayData
{
    public decimal Amount { get; set; }
    public decimal Fee { get; set; }
    public string Last4 { get; set; }
    public string CardType { get; set; }
    public string PaymentType { get; set; }
    public string ReferenceId { get; set; }
    public string AuthCode { get; set; }
    public string BatchNumber { get; set; }
    public string TransactionNumber { get; set; }
    public Clients.Dejavoo.Models.DejavooBody CreateBody { get; set; }
    public decimal PreTips { get; set; }
}
