/*
 * Holds the state of one dialog as public fields: button and list callbacks, task stages with
 * their continuation tasks, and a cancellation source. The code that shows the dialog reads and
 * writes these fields directly.
 */
using System.Threading.Tasks;
using System.Threading;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class DialogViewModel : ViewModelBase
    {
        public int SelectedItemIndex;
        public bool[] SelectedItems = null;

        public object WaitDialog = null;
        public DialogButtonClick ButtonClick = null;
        public DialogButtonClick LeftButtonClick = null;
        public DialogButtonClick RightButtonClick = null;
        public DialogButtonClick ListItemClick = null;
        public DialogButtonClick Cancel = null;

        public DialogButtonClick TaskEvent = null;
        public DialogButtonClick TaskContinue = null;
        public DialogButtonClick TaskContinueWithRanToCompletion = null;
        public DialogButtonClick TaskContinueWithoutRanToCompletion = null;
        public DialogButtonClick PreTaskEnded = null;
        public DialogButtonClick PostTaskEnded = null;

        public Task DialogTask = null;
        public bool TaskResultFinal;
        public Task TaskResultForContinue = null;
        public Task TaskResultForContinueWithRanToCompletion = null;
        public Task TaskResultForContinueWithoutRanToCompletion = null;

        public CancellationTokenSource CancellationToken = null;

        public bool DisplayingConfirmDialog = false;

        /// <summary>
        /// Resets every callback, task and the cancellation source to null. SelectedItemIndex,
        /// SelectedItems, TaskResultFinal and DisplayingConfirmDialog keep their values, so reset
        /// those separately if a new dialog needs them cleared.
        /// </summary>
        public void Clear()
        {
            WaitDialog = null;
            ButtonClick = null;
            LeftButtonClick = null;
            RightButtonClick = null;
            ListItemClick = null;
            Cancel = null;

            TaskEvent = null;
            TaskContinue = null;
            TaskContinueWithRanToCompletion = null;
            TaskContinueWithoutRanToCompletion = null;
            PreTaskEnded = null;
            PostTaskEnded = null;

            DialogTask = null;
            TaskResultForContinue = null;
            TaskResultForContinueWithRanToCompletion = null;
            TaskResultForContinueWithoutRanToCompletion = null;

            CancellationToken = null;
        }
    }
}
