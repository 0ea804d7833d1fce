/*
 * Resolves the card, tip and fee payment types used by the Dejavoo processors and reads the JSON
 * pay data attached to payment items. Payment type ids are looked up by system key and cached. Tip
 * and fee types fall back to matching by fixed names when no key matches. Tip and fee items of an
 * order are tied to a card payment by an equal ReferenceId in their pay data. GetDejavooPayments
 * combines these steps to list the current user's recent card payments together with their summed
 * tips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Processors;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Serilog;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;

namespace Plugin.App.Services.Dejavoo;

public class DejavooPaymentsTypeService : IDejavooPaymentsTypeService
{
    private readonly ILogger _logger;
    private readonly IOperationService _operationService;
    /// <summary>
    /// Holds one cached payment type id per system key, filled by GetIdForKey.
    /// </summary>
    private readonly IAppCache _appCache;

    public DejavooPaymentsTypeService(ILogger logger, IOperationService operationService,
        IAppCache appCache)
    {
        _logger = logger;
        _operationService = operationService;
        _appCache = appCache;
    }

    public IPaymentType GetCardType()
    {
        return GetPaymentTypeByKey(DejavooCardPaymentProcessor.SystemKey);
    }

    public IPaymentType GetTipsType()
    {
        var paymentType = GetPaymentTypeByKey(DejavooTipPaymentProcessor.SystemKey);
        // If no type is registered under the tip processor's key, the first payment type with one
        // of two fixed names is used instead. The result may still be null, which GetDonationItem
        // and GetDejavooPayments treat as no tip.
        paymentType ??= _operationService.GetPaymentTypes()
            .FirstOrDefault(item => item.Name == "Credit Card Tips" || item.Name == "Non-cach adjustment tip");
        _logger.Information("[DEBUG][{ActionName}] Id:{Id} Name:{Name}", nameof(GetTipsType), paymentType?.Id,
            paymentType?.Name);
        return paymentType;
    }

    public IPaymentType GetFeeType()
    {
        var paymentType = GetPaymentTypeByKey(DejavooFeePaymentProcessor.SystemKey);
        // Same fallback as GetTipsType, but with the fee processor's key and the fee names.
        paymentType ??= _operationService.GetPaymentTypes()
            .FirstOrDefault(item => item.Name == "CC Processing Fee" || item.Name == "Non-cach adjustment fee");
        _logger.Information("[DEBUG][{ActionName}] Id:{Id} Name:{Name}", nameof(GetFeeType), paymentType?.Id,
            paymentType?.Name);
        return paymentType;
    }

    public decimal GetTip(IOrder order, IPaymentItem paymentItem)
    {
        // Gives 0 when the tip type, the payment's pay data or a matching donation is missing.
        return GetTipItem(order, paymentItem)?.Sum ?? 0;
    }

    public decimal GetFee(IOrder order, IPaymentItem paymentItem)
    {
        return GetFeeItem(order, paymentItem)?.Sum ?? 0;
    }

    public IPaymentItem GetTipItem(IOrder order, IPaymentItem paymentItem)
    {
        return GetDonationItem(order, paymentItem, GetTipsType());
    }

    public IPaymentItem GetFeeItem(IOrder order, IPaymentItem paymentItem)
    {
        return GetDonationItem(order, paymentItem, GetFeeType());
    }

    public DejavooPayData GetPayData(IPaymentItem paymentItem)
    {
        return GetPayData<DejavooPayData>(paymentItem);
    }

    public IEnumerable<DejavooPayment> GetDejavooPayments()
    {
        var cardType = GetCardType();
        // Without the card or tip type nothing can be matched, so an empty sequence is returned
        // rather than null.
        if (cardType == null) return Enumerable.Empty<DejavooPayment>();

        var tipsType = GetTipsType();
        if (tipsType == null) return Enumerable.Empty<DejavooPayment>();

        var user = _operationService.GetCurrentUser();

        // Keeps orders whose CloseTime plus one day is later than local now. For example, an order
        // closed yesterday at 18:00 stays in the list until 18:00 today. The user matches as
        // cashier, or as waiter only when the waiter id is present. The query is lazy, so the
        // orders are read and the logging happens only when the result is enumerated.
        return _operationService.GetOrders()
            .Where(item => item.CloseTime.HasValue)
            .Where(item => item.CloseTime.Value.AddDays(1) > DateTime.Now)
            .Where(item =>
                item.Cashier?.Id == user.Id ||
                (item.Waiter?.Id is not null && item.Waiter?.Id == user.Id))
            .SelectMany(order => order.Payments
                .Where(item => item.Type.Id == cardType.Id)
                .Select(item =>
                {
                    var payData = GetPayData(item);
                    // The tip is the sum of every tip-type donation whose pay data has this
                    // payment's ReferenceId. A card payment without readable pay data gets a tip
                    // of 0.
                    var tips = payData is not null
                        ? order.Donations
                            .Where(donation => donation.Type.Id == tipsType.Id)
                            .Where(donation => GetPayData(donation)?.ReferenceId == payData.ReferenceId)
                            .Sum(donation => donation.Sum)
                        : 0;
                    _logger.Information("[DEBUG][{ActionName}] Tips sum:{TipSum}",
                        nameof(GetDejavooPayments), tips);
                    _logger.Information("[DEBUG][{ActionName}] Pay data:{PayData}",
                        nameof(GetDejavooPayments), payData.ToJson(Formatting.Indented));
                    _logger.Information("[DEBUG][{ActionName}] Donations:{Donations}",
                        nameof(GetDejavooPayments), order.Donations.ToJson(Formatting.Indented));
                    return new DejavooPayment
                    {
                        Amount = item.Sum,
                        CardLast4 = payData?.Last4,
                        OrderId = order.Id,
                        OrderNumber = order.Number,
                        PaymentId = item.Id,
                        Tip = tips
                    };
                }));
    }

    /// <summary>
    /// Pay data is stored as JSON in one of three places, depending on the AdditionalData type: an
    /// external payment's CustomData, a card payment's CardNumber, or a plain string. Parse errors
    /// are logged and yield null. A null item or any other AdditionalData type also yields null.
    /// </summary>
    private T GetPayData<T>(IPaymentItem paymentItem) where T : class
    {
        if (paymentItem == null) return null;

        // Спасибо гениям из IIKO за такое трудноуловимое поле...
        if (paymentItem.AdditionalData is ExternalPaymentItemAdditionalData paymentData)
            try
            {
                return paymentData.CustomData?.GetObjectFromJson<T>();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                return null;
            }

        if (paymentItem.AdditionalData is CardPaymentItemAdditionalData cardData)
            try
            {
                return cardData.CardNumber.GetObjectFromJson<T>();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                return null;
            }

        if (paymentItem.AdditionalData is string data)
            try
            {
                return data.GetObjectFromJson<T>();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                return null;
            }

        return null;
    }

    private IPaymentType GetPaymentTypeByKey(string key)
    {
        // Only the id is cached; the payment type itself is fetched from the operation service on
        // every call.
        var id = GetIdForKey(key);
        if (id is null) return null;

        return _operationService.GetPaymentTypeById(id.Value);
    }

    private Guid? GetIdForKey(string key)
    {
        // Each system key gets its own cache entry. A found id stays for 24 hours, sliding. A miss
        // is cached as null for only 15 seconds, so a type that is created or enabled later is
        // found soon after, while repeated lookups within that window skip the scan.
        return _appCache.GetOrAdd<Guid?>($"Type id for {key}", entry =>
        {
            var paymentType = _operationService.GetPaymentTypes()
                .FirstOrDefault(item => _operationService.GetPaymentSystemKey(item) == key);
            if (paymentType is not null)
            {
                entry.SlidingExpiration = TimeSpan.FromHours(24);
                _logger.Information("The payment type id was found for the {Key} key.", key);
                return paymentType.Id;
            }

            entry.SlidingExpiration = TimeSpan.FromSeconds(15);
            _logger.Warning(
                "Payment type id was not found for {Key}. Perhaps it was not created or was created incorrectly. It is also possible that it is disabled for the point of sale in IikoOffice.",
                key);
            return default;
        });
    }

    private IPaymentItem GetDonationItem(IOrder order, IPaymentItem paymentItem, IPaymentType type)
    {
        var payData = GetPayData(paymentItem);

        // Returns null when the payment has no pay data or the type could not be resolved.
        if (payData is null || type is null) return null;

        // Takes the first donation of the type with the same ReferenceId, so any further matches
        // are ignored here, whereas GetDejavooPayments sums all of them.
        return order.Donations
            .Where(x => x.Type.Id == type.Id)
            .FirstOrDefault(item => GetPayData(item)?.ReferenceId == payData.ReferenceId);
    }
}
