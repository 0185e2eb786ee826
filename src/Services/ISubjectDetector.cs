/*
 * Finds a subject in a bitmap and reports it; implementations are disposable.
 */
using System.Windows.Media.Imaging;

namespace LordaVik.Services;

public interface ISubjectDetector : IDisposable
{
    SubjectDetectionResult Detect(BitmapSource image);
}
