/*
 * A dialog button click handler that also receives an activity object.
 */
namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    using System;

    public delegate void DialogButtonClick(object sender, EventArgs e, object activity);
}
