using System;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace NortaRo
{

    /// <summary>
    /// The contract every file or folder shown to the user fulfils, whether it sits in a tree, a
    /// flat list or a preview. Equality comes from IEquatable, so implementations decide what makes
    /// two objects the same.
    /// </summary>
    public interface AbstractFSObject : IEquatable<AbstractFSObject> {
        
        /// <summary>
        /// Возвращает имя файла. При наличии знаний о дате, имя файла начинается с даты в определённом формате      
        /// </summary>
        /// <value>The name of the file.</value>
        string fileName { get; }

        /// <summary>
        /// Separate from the nullable Mark below, although the two names differ only in case.
        /// </summary>
        FSObjectMark mark { get; set; }

        /// <summary>
        /// Boxed as ValueType so any date struct fits. Callers must test the runtime type before
        /// unboxing, and the value may be null.
        /// </summary>
        System.ValueType modifiedDate { get; }

        ulong size { get; }

        /// <summary>
        /// Показывает характер точки монтирования
        /// </summary>
        /// <value>The kind.</value>
        string kind { get; }

        /// <summary>
        /// Для плоских представлений нужен полный путь
        /// </summary>
        /// <value>The path.</value>
        string path { get; }

        /// <summary>
        /// Нужен для построения дерева
        /// </summary>
        /// <value>The name.</value>
        string name { get; }

        string displayName { get; }
        /// <summary>
        /// Хранит сообщение об ошибке
        /// </summary>
        /// <value>The error.</value>
        string error { get; }

        /// <summary>
        /// Нужно для отображения  в плоском списке
        /// </summary>
        /// <value>The parent.</value>
        AbstractFolder parent { get; }

        /// <summary>
        /// MarshalAs U1 returns the bool as a single byte, the size a native one-byte bool expects,
        /// instead of the default four-byte BOOL. The other bool getters here follow the same rule.
        /// </summary>
        bool canMark { [return: MarshalAs(UnmanagedType.U1)] get; }

        /// <summary>
        /// Реализует TriSelect - трёхпозиционный переключатель для описаний
        /// </summary>
        /// <value><c>true</c> if mark; otherwise, <c>false</c>.</value>
        bool? Mark {
            get;
            set;
        }

        // Allow preview for selected file in integrated viewer
        bool AllowPreview { [return: MarshalAs(UnmanagedType.U1)] get; }

        bool IsFolder { [return: MarshalAs(UnmanagedType.U1)] get; }

        string StringSize { get; }

        bool AllowHexView { [return: MarshalAs(UnmanagedType.U1)] get; }

        string Label { get; }
        string Name { get; }
        string NameWithSize { get; }
        /// <summary>
        /// Уровень в иерархии
        /// </summary>
        /// <value>The level.</value>
        int Level { get; }

        /// <summary>
        /// В истории объектов этот относится к объектов, найденных в процессе сканирования
        /// Найденный и Сохранённый
        /// </summary>
        /// <value><c>true</c> if recovered; otherwise, <c>false</c>.</value>
        bool Recovered { [return: MarshalAs(UnmanagedType.U1)] get; }

        /// <summary>
        /// Подсветка файла, в чей размер не попадает никакой блок
        /// </summary>
        /// <value><c>true</c> if this instance has block; otherwise, <c>false</c>.</value>
        bool HasError { [return: MarshalAs(UnmanagedType.U1)] get; }
        string Error { get; }

        string StringType { get; }
        string StringDate { get; }
        ImageSource Image { get; }
    }

}
