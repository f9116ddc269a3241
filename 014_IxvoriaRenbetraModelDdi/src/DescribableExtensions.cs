namespace Ixvoria.Renbetra.Model.Ddi
{
    public static class DescribableExtensions
    {
        /// <summary>
        /// Raises PropertyChanged on a describable item that is a notification object.
        /// </summary>
        public static void RaisePropertyChanged(this IDescribable item, string propertyName)
        {
            (item as NotificationObject)?.OnPropertyChanged(propertyName);
        }
    }
}
