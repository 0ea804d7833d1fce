/*
 * Polls for remote payments. The base worker is given a three-second interval, and each Elapsed
 * call passes the operation service to the terminal service's RemotePay.
 */
#region

using System;
using Awesome.Worker.Base;
using Plugin.App.Interfaces;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Serilog;

#endregion

namespace Plugin.App.Workers
{
    public class RemotePayWorker : BaseWorker, IWorker
    {
        private readonly IOperationService _operationService;
        private readonly IDejavooTerminalService _terminalService;

        public RemotePayWorker(ILogger logger, IOperationService operationService,
            IDejavooTerminalService terminalService) : base(
            "RemotePayWorker", TimeSpan.FromSeconds(3), false, logger)
        {
            _operationService = operationService;
            _terminalService = terminalService;

            // Started in the constructor, so creating the worker begins polling.
            Start();
        }

        public override void Elapsed()
        {
            try
            {
                _terminalService.RemotePay(_operationService);
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so it never leaves Elapsed.
                Logger.Error(e, e.Message);
            }
        }
    }
}
