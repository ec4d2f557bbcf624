@echo off
net stop IxmeRio
net start IxmeRio
