/*
 * Turns embedded Win32 icons into WPF image sources chosen by PropertyType. The instance method
 * converts each kind once and caches the result per Resources object, while the static variant
 * converts anew on every call. Both fall back to the property icon for kinds without a case of
 * their own.
 */
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using BrariTro.Properties;

namespace BrariTro.Common
{
    public class Resources
    {
        /// <summary>
        /// Filled lazily by GetImageByPropertyType, with one entry per kind requested so far.
        /// </summary>
        private Dictionary<PropertyType, ImageSource> m_icons = new Dictionary<PropertyType, ImageSource>();

        /// <summary>
        /// On the first call for a kind the icon is converted and stored, so later calls for that
        /// kind return the same ImageSource instance.
        /// </summary>
        public ImageSource GetImageByPropertyType(PropertyType type)
        {
            if (m_icons.ContainsKey(type))
                return m_icons[type];

            ImageSource source = null;
            switch (type)
            {
                // Each case uses the icon resource that carries the kind's name in lower case.
                case PropertyType.Entity:
                    source = ToImageSourceStatic(Properties.Resources.entity);
                    break;
                case PropertyType.Feature:
                    source = ToImageSourceStatic(Properties.Resources.feature);
                    break;
                case PropertyType.Enumeration:
                    source = ToImageSourceStatic(Properties.Resources.enumeration);
                    break;
                case PropertyType.FormattedText:
                    source = ToImageSourceStatic(Properties.Resources.formattedtext);
                    break;
                case PropertyType.Property:
                    source = ToImageSourceStatic(Properties.Resources.property);
                    break;
                case PropertyType.SubEntity:
                    source = ToImageSourceStatic(Properties.Resources.subentity);
                    break;
                case PropertyType.Validator:
                    source = ToImageSourceStatic(Properties.Resources.validator);
                    break;
                case PropertyType.OrderOption:
                    source = ToImageSourceStatic(Properties.Resources.orderoption);
                    break;
                case PropertyType.Filter:
                    source = ToImageSourceStatic(Properties.Resources.filter);
                    break;
                // Any other kind gets the plain property icon.
                default:
                    source = ToImageSourceStatic(Properties.Resources.property);
                    break;
            }
            // Add would throw on a key already present; the early return at the top keeps a cached
            // kind from reaching this line.
            m_icons.Add(type, source);
            return source;
        }

        /// <summary>
        /// Same mapping without a cache: each call builds a new bitmap from the icon handle.
        /// </summary>
        public static ImageSource GetImageByPropertyTypeStatic(PropertyType type)
        {
            switch (type)
            {
                case PropertyType.Entity:
                    return ToImageSourceStatic(Properties.Resources.entity);
                case PropertyType.Feature:
                    return ToImageSourceStatic(Properties.Resources.feature);
                case PropertyType.Enumeration:
                    return ToImageSourceStatic(Properties.Resources.enumeration);
                case PropertyType.FormattedText:
                    return ToImageSourceStatic(Properties.Resources.formattedtext);
                case PropertyType.Property:
                    return ToImageSourceStatic(Properties.Resources.property);
                case PropertyType.SubEntity:
                    return ToImageSourceStatic(Properties.Resources.subentity);
                case PropertyType.Validator:
                    return ToImageSourceStatic(Properties.Resources.validator);
                case PropertyType.OrderOption:
                    return ToImageSourceStatic(Properties.Resources.orderoption);
                case PropertyType.Filter:
                    return ToImageSourceStatic(Properties.Resources.filter);
                default:
                    return ToImageSourceStatic(Properties.Resources.property);
            }
        }

        /// <summary>
        /// Builds a BitmapSource from the icon's handle; Int32Rect.Empty takes the whole icon and
        /// FromEmptyOptions keeps its own size.
        /// </summary>
        public static ImageSource ToImageSourceStatic(Icon icon)
        {
            return Imaging.CreateBitmapSourceFromHIcon(
                                  icon.Handle,
                                  Int32Rect.Empty,
                                  BitmapSizeOptions.FromEmptyOptions()
                                );
        }
    }
}
