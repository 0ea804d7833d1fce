/*
 * Checks that the model setters raise PropertyChanged once per real change and store the new
 * values.
 */
using System.Collections.Generic;
using Plugin.App.Models;
using Xunit;

namespace Plugin.App.Tests
{
    public class ReactiveModelTests
    {
        [Fact]
        public void ReactivePropertiesRaisePropertyChangedOnlyWhenValueChanges()
        {
            var changed = new List<string>();
            var terminal = new DejavooTerminal();
            var payment = new DejavooPayment();
            terminal.PropertyChanged += (sender, args) => changed.Add(args.PropertyName);
            payment.PropertyChanged += (sender, args) => changed.Add(args.PropertyName);

            terminal.Tpn = "T1";
            // Setting the same value again must raise nothing, so "Tpn" appears only once in the
            // list.
            terminal.Tpn = "T1";
            payment.Tip = 2.5m;

            Assert.Equal(["Tpn", "Tip"], changed);
            Assert.Equal(("T1", 2.5m), (terminal.Tpn, payment.Tip));
        }
    }
}
