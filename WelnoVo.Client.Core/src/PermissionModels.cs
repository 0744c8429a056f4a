namespace WelnoVo.Client.Core;
