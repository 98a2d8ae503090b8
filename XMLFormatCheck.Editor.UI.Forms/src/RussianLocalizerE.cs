/*
 * Overrides the DevExpress editor localizer so that a fixed set of string ids returns hard-coded
 * texts, while every other id is passed to the base class.
 */
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using XMLFormatCheck.Editor.UI.Forms;
using DevExpress.XtraEditors;

namespace XMLFormatCheck.Editor.UI.Forms {
    /// <summary>
    /// Nothing in this class installs it; its texts apply only after an instance is set as the
    /// active localizer.
    /// </summary>
    public class RussianLocalizerE : Localizer {

		#region GetLocalizedString
		public override string GetLocalizedString(StringId id) {
			switch(id) {
			case StringId.DateEditClear : return "Очистить" ;
			case StringId.DateEditToday : return "Сегодня" ;
			case StringId.InvalidValueText : return "Неверный номер" ;

			case StringId.NavigatorFirstButtonHint : return "В начало" ;
			case StringId.NavigatorPreviousPageButtonHint : return "Предыдущая страница" ;
			case StringId.NavigatorPreviousButtonHint : return "Предыдущая" ;
			// The two placeholders are filled by the navigator, so both must stay when editing the
			// text; for example, 3 and 10 give "Строка 3 из 10".
			case StringId.NavigatorTextStringFormat : return "Строка {0} из {1}" ;
			case StringId.NavigatorNextButtonHint : return "Следующая" ;
			case StringId.NavigatorNextPageButtonHint : return "Следующая страница" ;
			case StringId.NavigatorLastButtonHint : return "В конец" ;
			case StringId.NavigatorAppendButtonHint : return "Добавить" ;
			case StringId.NavigatorRemoveButtonHint : return "Удалить" ;
			case StringId.NavigatorEditButtonHint : return "Редактировать" ;
			case StringId.NavigatorEndEditButtonHint : return "Завершить редактирование" ;
			case StringId.NavigatorCancelEditButtonHint : return "Отменить редактирование" ;

			// Returning the base text here gives every unlisted id a value instead of an empty
			// one.
			default:
				return base.GetLocalizedString(id);
			}
		}
		#endregion
	}
}
