/*
 * Two text encodings: hexadecimal or Base32.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution {
	enum TextEncoding {
		Hex,
		Base32
	}
}
