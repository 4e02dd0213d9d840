/*
 * Kinds of AI provider, split into text, image, video and audio.
 */
namespace WelroVex.Studio.Domain.Settings;

public enum AiProviderCategory { Text, Image, Video, Audio }
