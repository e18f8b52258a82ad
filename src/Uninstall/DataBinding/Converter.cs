namespace Installer.DataBinding
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using Installer.InstallerUtil;

    /// <summary>
    /// Class that will convert a single RequestStatus enum to a valid uri to a src file... generally an image.
    /// </summary>
    [ValueConversion(typeof(RequestStatus), typeof(ImageSource))]
    public class BitmapImageConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Convert method that is called when a binding is attempting to bind.
        /// </summary>
        /// <param name="value">This is the value that will be bound.</param>
        /// <param name="targetType">This will be the typthat the value must be converted to.</param>
        /// <param name="parameter">An object type of extra parameters needed for the convert this is related to the ConverterParameter defined in the binary.</param>
        /// <param name="culture">A current Cultur object <see cref="System.Globalization.CultureInfo"/></param>
        /// <returns>An object of the type defined in the target type, does a cast before the return statement.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {            
            // The unboxing cast throws if value is null or is not a RequestStatus.
            switch ((RequestStatus)value)
            {
                // Canceled and Failed share the same failure icon.
                case RequestStatus.Canceled:
                    return new BitmapImage(new Uri("Images/fail.png", UriKind.Relative));
                case RequestStatus.Canceling:
                    // Canceling reuses the Running image, so a step that is being cancelled still
                    // looks in progress. Enum.GetName gives "Running", so the path is
                    // "Images/Running.png".
                    return new BitmapImage(new Uri("Images/" + Enum.GetName(typeof(RequestStatus), RequestStatus.Running) + ".png", UriKind.Relative));
                case RequestStatus.Completed:
                    return new BitmapImage(new Uri("Images/Success.png", UriKind.Relative));                
                case RequestStatus.Failed:
                    return new BitmapImage(new Uri("Images/fail.png", UriKind.Relative));
                case RequestStatus.Warning:
                    // Image paths are built from enum member names, so renaming a member changes
                    // the file it needs. For example, Warning maps to "Images/Warning.png".
                    return new BitmapImage(new Uri("Images/" + Enum.GetName(typeof(RequestStatus), RequestStatus.Warning) + ".png", UriKind.Relative));
                case RequestStatus.Pending:
                    return new BitmapImage(new Uri("", UriKind.Relative));
                case RequestStatus.Running:
                    return new BitmapImage(new Uri("Images/" + Enum.GetName(typeof(RequestStatus), RequestStatus.Running) + ".png", UriKind.Relative));                
                case RequestStatus.Skip:
                    return new BitmapImage(new Uri("Images/" + Enum.GetName(typeof(RequestStatus), RequestStatus.Skip) + ".png", UriKind.Relative));  
                default:
                    // This also covers integer values outside the defined members. They are logged
                    // only at debug level.
                    GlobalLog.Log(this, GlobalLog.LogLevel.Debug, "New Status enum member not recognized: " + value, null);
                    return new BitmapImage(new Uri("", UriKind.Relative));
            }
        }

        /// <summary>
        /// Method to call when you need to convert for a valid binding from a binding.
        /// This method will throw an exception because this is a one way conversion.
        /// </summary>
        /// <param name="value">The property value that will be converted.</param>
        /// <param name="targetType">The target type that wil be converted to.</param>
        /// <param name="parameter">Additional format information that the binding will use.</param>
        /// <param name="culture">CultureInfo object <see cref="System.Globalization.CultureInfo"/>.</param>
        /// <returns>An object.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The conversion is one-way: status to image only.
            throw new NotSupportedException();
        }

        #endregion
    }

    /// <summary>
    /// Class that will convert a single RequestExecutionStatus enum to a valid Rotation
    /// used for the spinning circles.
    /// </summary>
    [ValueConversion(typeof(RequestStatus), typeof(RotateTransform))]
    public class RotateTransformConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Convert method that is called when a binding is attempting to bind.
        /// </summary>
        /// <param name="value">This is the value that will be bound.</param>
        /// <param name="targetType">This will be the typethat the value must be converted to.</param>
        /// <param name="parameter">An object type of extra parameters needed for the convert this is related to the ConverterParameter defined in the binary.</param>
        /// <param name="culture">A current Culture object <see cref="System.Globalization.CultureInfo"/></param>
        /// <returns>An object of the type defined in the target type, does a cast before the return statement.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            RotateTransform rt = new RotateTransform(0, 10, 10);
            // Every call returns a new transform. When the status changes, the binding replaces
            // the spinning one with a still one, which stops the spinner.
            if ((RequestStatus)value == RequestStatus.Running)
            {
                rt = new RotateTransform(180, 10, 10);
                // The animation makes one full turn per second, repeated forever, starting from 0
                // regardless of the transform's starting angle.
                DoubleAnimation da = new DoubleAnimation();
                da.From = 0;
                da.To = 360;
                da.Duration = TimeSpan.FromSeconds(1);
                da.RepeatBehavior = RepeatBehavior.Forever;
                rt.BeginAnimation(RotateTransform.AngleProperty, da);
            }

            return rt;
        }

        /// <summary>
        /// Method to call when you need to convert for a valid binding from a binding.
        /// This method will throw an exception because this is a one way conversion.
        /// </summary>
        /// <param name="value">The property value that will be converted.</param>
        /// <param name="targetType">The target type that wil be converted to.</param>
        /// <param name="parameter">Additional format information that the binding will use.</param>
        /// <param name="culture">CultureInfo object <see cref="System.Globalization.CultureInfo"/>.</param>
        /// <returns>An object.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The conversion is one-way: status to rotation only.
            throw new NotSupportedException();
        }

        #endregion
    }
}
