/*
 * Hooks into the cash register's cheque printing. Before a cheque prints, it looks up the order,
 * asks the print service for lines to put before and after the cheque, attaches them, and asks
 * that service to try printing a copy. Every other register event, including pay-ins, pay-outs and
 * X and Z reports, is only logged. The injected order service and print service are shared by all
 * calls.
 */
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using Serilog;
using System;

namespace Plugin.App.Processors;

/// <summary>
/// Derives from MarshalByRefObject, so the host can call it across an application domain boundary
/// by reference rather than by copy.
/// </summary>
[Precreation]
public sealed class ChequeTaskProcessor(ILogger logger,IOperationService operationService,IDejavooPrintService printService) : MarshalByRefObject, IChequeTaskProcessor
{
    private readonly ILogger _logger = logger;
    private readonly IOperationService _operationService = operationService;
    private readonly IDejavooPrintService _printService = printService;


    public bool IsPrimary => true;

    /// <summary>
    /// Adds the print service's lines to the cheque's extension lists and also returns that same
    /// result object. If the order is missing or any step throws, an empty result is returned. If
    /// the throw comes from TryPrintCopyOrderReceipt, the lines already added to chequeExtensions
    /// stay there.
    /// </summary>
    public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
    {
        try
        {
            var order = _operationService.GetOrderById(chequeTask.OrderId);
            if (order == null)
            {
                _logger?.Error("[BeforeDoCheckAction] Order is null");
                return new BeforeDoCheckActionResult();
            }

            // The payments are read from the same order object. The result carries the
            // BeforeCheque and AfterCheque lines that are copied below.
            var result = _printService.GetOrderReceipt(order, order.Payments);
            chequeExtensions.BeforeCheque.AddRange(result.BeforeCheque);
            chequeExtensions.AfterCheque.AddRange(result.AfterCheque);
            
            // Called only after both extension lists are filled, and it receives them along with
            // the task and device.
            _printService.TryPrintCopyOrderReceipt(chequeTask,device,chequeExtensions);
            return result;
        }
        catch (Exception e)
        {
            // The message is both logged and handed to PrintInfo. If PrintInfo itself throws, that
            // exception leaves this method.
            _logger?.Error(e, e.Message);
            _printService.PrintInfo(e.Message);
            return new BeforeDoCheckActionResult();
        }
    }

    /// <summary>
    /// This and every hook below only writes a log line naming the call. None changes a sum, and
    /// BeforePayOut leaves its ref sumToPayOut as passed.
    /// </summary>
    public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
    {
        _logger.Information("Call {MethodName}","BeforePayIn");
    }

    public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
    {
        _logger.Information("Call {MethodName}","BeforePayOut");
    }


    public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
    {
        _logger.Information("Call {MethodName}","AfterDoCheckAction");
    }


    public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
    {
        _logger.Information("Call {MethodName}","AfterPayIn");
    }


    public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
    {
        _logger.Information("Call {MethodName}","AfterPayOut");
    }


    public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
    {
        _logger.Information("Call {MethodName}","AfterXReport");
    }


    public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
    {
        _logger.Information("Call {MethodName}","AfterZReport");
    }


    public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
    {
        _logger.Information("Call {MethodName}","BeforeXReport");
    }


    public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
    {
        _logger.Information("Call {MethodName}","BeforeZReport");
    }
}
