/*
 * Declares the contract for views that reload their data asynchronously on request.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DeltaSquad.Net;

namespace DeltaSquad.Views
{
    public interface IRefreshable
    {
        Task RefreshAsync();
    }
}
