/*
 * Exports the keyboard add-in to the host through MEF under the name ThinkKBDAddin, passing each
 * request and its progress callback on to RequestDispatcher.
 */
using System;
using System.ComponentModel.Composition;
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;

namespace ThinkKBDAddin.Entry
{
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        public override string Name => "ThinkKBDAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }
    }
}
