/*
 * Turns a bound image value into an ImageSource by narrowing it step by step. An
 * EntityBinaryHolder becomes its stream, and a string is looked up as a resource path and replaced
 * by that resource's bytes. Bytes or a stream are then wrapped in a stream factory for
 * Xamarin.Forms. Any other value, or a path with no stub, yields null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Repositories;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Converters
{
	public class BytesToImageConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is EntityBinaryHolder)
			{
				var holder = (EntityBinaryHolder) value;
				value = holder.GetBinaryStream();
			}
			if (value is string)
			{
				var resourceRepository = Bootstrapper.Container.Resolve<IResourceRepository>();
				var stub = resourceRepository.GetResourceStubForPath((string)value);
				if (stub != null)
				{
					var resource = resourceRepository.GetResourceForId(stub.ResourceId);
					value = resource.BinaryContents;
				}
			}
			if (value is byte[])
			{
				byte[] contents = (byte[])value;
				return ImageSource.FromStream(() => new MemoryStream(contents));
			}
			if (value is Stream)
			{
				var stream = (Stream)value;
				return ImageSource.FromStream(() =>
				{
					using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
					{
						// The stream is rewound inside the factory so every image load reads from
						// the start, and the reader is told to leave the stream open so later
						// loads can use it again.
						stream.Position = 0;
						return new MemoryStream(reader.ReadBytes(System.Convert.ToInt32(stream.Length)));
					}
				});
			}
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (!(value is byte[]) && !(value is Stream))
				return null;

			if (value is byte[])
			{
				return (byte[])value;
			}

			return value;
		}
	}
}
